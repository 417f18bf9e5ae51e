/*
 * Drives the agent's command line end to end: each test calls Program.Main through ConsoleCapture,
 * which hands back the exit code and the captured output, against a TestMaster on loopback HTTPS.
 * InitializeAsync points SEC_AGENT_DIR at a fresh temp folder and resets Secret.KeyFile, so each
 * test starts unenrolled with its own state; DisposeAsync undoes both, stops the master and
 * deletes the folder. Most tests enroll first with the master's real fingerprint, then replace
 * TestMaster.Answer to script the next reply, and check the recorded requests and the state a new
 * Program.Create() reads back. The Console collection keeps these tests from running in parallel
 * with the other classes in it, which share the console and environment variables.
 */
using SecManager.Agent;
using SecManager.Core.Util;

namespace SecManager.Tests.Agent;

/// <summary>The agent's commands through Program.Main, against a loopback HTTPS master.</summary>
[Collection("Console")]
public sealed class AgentCliTests : IAsyncLifetime
{
    /// <summary>
    /// Temp folder for this test; its indexer gives paths inside it, used for the agent's state
    /// folder and the VPN output files.
    /// </summary>
    private readonly TempDir _t = new();
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own master with a fresh
    /// certificate and an empty request list; the default Answer enrolls as dev-1 with secret
    /// s3cret and reports compliant.
    /// </summary>
    private readonly TestMaster _m = new();

    public Task InitializeAsync()
    {
        // Must be set before the first Program call, so device.json is written under the temp
        // folder, where the enroll test reads it.
        Environment.SetEnvironmentVariable("SEC_AGENT_DIR", _t["state"]);
        // Secret.KeyFile is static and AgentRulesTests sets it, so it is reset here to stop
        // another test's key file from carrying over.
        Secret.KeyFile = null;
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("SEC_AGENT_DIR", null);
        Secret.KeyFile = null;
        await _m.DisposeAsync();
        _t.Dispose();
    }

    /// <summary>
    /// Every agent command goes through the real entry point, so argument parsing and exit codes
    /// are tested as a user meets them.
    /// </summary>
    private static Task<(int Code, string Out)> Cli(params string[] args) => ConsoleCapture.Run(() => Program.Main(args));

    private async Task Enroll()
    {
        // The default Answer ignores the code, so any value enrolls; the code is checked only in
        // the enroll test's recorded body.
        var (code, _) = await Cli("enroll", "--url", _m.Url, "--fp", _m.Fingerprint, "--code", "C0DE");
        Assert.Equal(0, code);
    }

    [Fact]
    public async Task Enroll_SendsCode_WithoutDeviceHeader_AndKeepsSecretProtected()
    {
        await Enroll();
        // Enrolling makes exactly one request.
        var (path, device, body) = Assert.Single(_m.Requests);
        Assert.Equal("/api/device/enroll", path);
        // A missing X-SEC-Device header is recorded as "", so this shows enroll sends no device
        // credentials.
        Assert.Equal("", device);
        Assert.Equal("C0DE", body.GetProperty("code").GetString());
        // Program.Create builds a new agent that loads the stored state, so these checks see what
        // the enroll run persisted, not memory left over from it.
        var state = Program.Create().State;
        Assert.True(state.Enrolled);
        Assert.Equal(_m.Url, state.BaseUrl);
        Assert.Equal("pc1", state.VpnUsernameSuggested);
        // The secret must not appear in device.json as plain text, yet Secret.Unprotect on the
        // stored value must give it back.
        Assert.DoesNotContain("s3cret", File.ReadAllText(Path.Combine(_t["state"], "device.json")));
        Assert.Equal("s3cret", Secret.Unprotect(state.SecretProtected));
    }

    [Fact]
    public async Task Enroll_WithoutFingerprint_ShowsMastersAndEnrollsNothing()
    {
        // Without --fp the agent exits 3 and prints the master's fingerprint for the user to
        // confirm; no request reaches the handler and nothing is stored.
        var (code, text) = await Cli("enroll", "--url", _m.Url, "--code", "C0DE");
        Assert.Equal(3, code);
        Assert.Contains(_m.Fingerprint, text);
        Assert.Empty(_m.Requests);
        Assert.False(Program.Create().State.Enrolled);
    }

    [Fact]
    public async Task Enroll_WrongPin_IsRefusedBeforeAnyRequest()
    {
        // Sixty-four zeros is a well-formed SHA-256 hex pin that cannot match, so the connection
        // is refused before any request: exit 1, "nicht erreichbar", nothing enrolled.
        var wrong = new string('0', 64);
        var (code, text) = await Cli("enroll", "--url", _m.Url, "--fp", wrong, "--code", "C0DE");
        Assert.Equal(1, code);
        Assert.Contains("nicht erreichbar", text);
        Assert.Empty(_m.Requests);
        Assert.False(Program.Create().State.Enrolled);
    }

    [Fact]
    public async Task Enroll_RefusedCode_ShowsMastersError()
    {
        // A 403 with an error field makes the agent exit 1 and show the master's own message.
        _m.Answer = (_, _) => (403, new { error = "Code abgelaufen." });
        var (code, text) = await Cli("enroll", "--url", _m.Url, "--fp", _m.Fingerprint, "--code", "OLD");
        Assert.Equal(1, code);
        Assert.Contains("Code abgelaufen.", text);
    }

    [Fact]
    public async Task RunOnce_Compliant_ExitsZero_AndStatusShowsMastersVerdict()
    {
        await Enroll();
        var (code, _) = await Cli("run", "--once");
        Assert.Equal(0, code);
        // The check-in carries the deviceId and deviceSecret from enroll joined by a dot, here
        // "dev-1.s3cret", and a posture object.
        var (path, device, body) = _m.Requests[^1];
        Assert.Equal("/api/device/checkin", path);
        Assert.Equal("dev-1.s3cret", device);
        Assert.True(body.GetProperty("posture").TryGetProperty("firewall", out _));

        var (scode, text) = await Cli("status");
        Assert.Equal(0, scode);
        Assert.Contains("dev-1", text);
        Assert.Contains("compliant", text);
        // "(M1)" is the masterName from the default answer; status exits 0 while the stored
        // verdict is compliant.
        Assert.Contains("(M1)", text);
        // The 120 from nextCheckInSeconds is kept as given, since it lies inside the 60 to 1800
        // range that AgentRulesTests checks.
        Assert.Equal(120, Program.Create().State.IntervalSeconds);
    }

    [Fact]
    public async Task RunOnce_NonCompliant_CarriesOutNotify_AndExitsFour()
    {
        await Enroll();
        // A noncompliant verdict with one notify command: run exits 4 after printing the command's
        // message, and status then also exits 4 and lists each failed rule behind a ✗.
        _m.Answer = (_, _) => (200, new
        {
            status = "noncompliant", access = false, reason = "1 Vorgabe", failed = new[] { "firewall: false" },
            commands = new[] { new { id = "c1", type = "notify", message = "Bitte neu starten" } },
        });
        var (code, text) = await Cli("run", "--once");
        Assert.Equal(4, code);
        Assert.Contains("notify", text);
        Assert.Contains("Bitte neu starten", text);

        var (scode, status) = await Cli("status");
        Assert.Equal(4, scode);
        Assert.Contains("✗ firewall: false", status);
        Assert.False(Program.Create().State.Access);
    }

    [Fact]
    public async Task RunOnce_MasterStopped_ReportsUnreachable()
    {
        await Enroll();
        // Stopping the master makes the check-in fail to connect; run exits 4 and status shows the
        // unreachable warning.
        await _m.DisposeAsync();
        var (code, text) = await Cli("run", "--once");
        Assert.Equal(4, code);
        Assert.Contains("nicht erreichbar", text);
        var (_, status) = await Cli("status");
        Assert.Contains("⚠ Device-Service nicht erreichbar", status);
    }

    [Fact]
    public async Task RunOnce_NotEnrolled_IsUsageError()
    {
        // Running before enroll is a usage error (exit 2) and sends nothing.
        var (code, _) = await Cli("run", "--once");
        Assert.Equal(2, code);
        Assert.Empty(_m.Requests);
    }

    [Fact]
    public async Task Vpn_WritesMastersConfig_OwnerOnly()
    {
        await Enroll();
        const string conf = "[Interface]\nPrivateKey = abc=\nAddress = 10.66.0.2/32\n";
        // The answer carries only vpnConfig; the agent must write it byte for byte, owner read and
        // write only on Unix, and mark the request with capabilities.vpnFetch = true.
        _m.Answer = (_, _) => (200, new { vpnConfig = conf });
        var file = _t["wg/sec-vpn.conf"];
        var (code, _) = await Cli("vpn", "--out", file);
        Assert.Equal(0, code);
        Assert.Equal(conf, File.ReadAllText(file));
        if (!OperatingSystem.IsWindows()) Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
        Assert.True(_m.Requests[^1].Body.GetProperty("capabilities").GetProperty("vpnFetch").GetBoolean());
    }

    [Fact]
    public async Task Vpn_BareFileName_IsSavedInTheCurrentFolder()
    {
        await Enroll();
        _m.Answer = (_, _) => (200, new { vpnConfig = "[Interface]\n" });
        var cwd = Environment.CurrentDirectory;
        // CurrentDirectory is process-wide, so it is restored in finally so that no later test
        // runs in the deleted temp folder.
        Environment.CurrentDirectory = _t.Path;
        try { Assert.Equal(0, (await Cli("vpn", "--out", "sec-vpn.conf")).Code); }
        finally { Environment.CurrentDirectory = cwd; }
        Assert.Equal("[Interface]\n", File.ReadAllText(_t["sec-vpn.conf"]));
    }

    [Fact]
    public async Task Vpn_WithoutConfigInAnswer_WritesNothing()
    {
        // The default check-in answer has no vpnConfig, so the command exits 1 and creates no
        // file.
        await Enroll();
        var file = _t["sec-vpn.conf"];
        var (code, _) = await Cli("vpn", "--out", file);
        Assert.Equal(1, code);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task Unenroll_ClearsState()
    {
        await Enroll();
        Assert.Equal(0, (await Cli("unenroll")).Code);
        // After unenroll, status exits 1 because no device is set up.
        Assert.Equal(1, (await Cli("status")).Code);
        Assert.False(Program.Create().State.Enrolled);
    }

    [Fact]
    public async Task Posture_ListsCollectedValues()
    {
        // Posture needs no enrollment and no master; each collected value is printed on its own
        // line as "key = value".
        var (code, text) = await Cli("posture");
        Assert.Equal(0, code);
        Assert.Matches(@"(?m)^firewall = (true|false)$", text);
    }

    [Theory]
    [InlineData("help", 0)]
    [InlineData("version", 0)]
    [InlineData("frobnicate", 2)]
    public async Task HelpVersionAndUnknown(string cmd, int expected)
    {
        // help and version exit 0, an unknown command exits 2, and every output names the agent.
        var (code, text) = await Cli(cmd);
        Assert.Equal(expected, code);
        Assert.Contains("nemesis", text, StringComparison.OrdinalIgnoreCase);
    }
}
