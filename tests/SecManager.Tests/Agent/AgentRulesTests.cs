/*
 * Tests the agent's rules on DeviceAgent directly, with a scripted transport in place of a server.
 * Replay answers each request with the next queued (status, body) pair and records each JSON body
 * sent, so Sent[0] is the enrollment and Sent[1] onward are check-ins in order. Enrolled builds
 * the agent through Program.Create with that transport and a fixed posture collector, then enrolls
 * it. The constructor and Dispose point SEC_AGENT_DIR at a temp folder and reset Secret.KeyFile,
 * as in the CLI tests. The macOS posture collector and Secret are tested on their own.
 */
using System.Text.Json;
using SecManager.Agent;
using SecManager.Core.Devices;
using SecManager.Core.Util;

namespace SecManager.Tests.Agent;

/// <summary>The rules the agent's commands rest on: commands once per id, interval clamp, rejected
/// check-ins, the stored secret, the macOS posture from its tools' output.</summary>
[Collection("Console")]
public sealed class AgentRulesTests : IDisposable
{
    private readonly TempDir _t = new();

    public AgentRulesTests()
    {
        Environment.SetEnvironmentVariable("SEC_AGENT_DIR", _t["state"]);
        Secret.KeyFile = null;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SEC_AGENT_DIR", null);
        Secret.KeyFile = null;
        _t.Dispose();
    }

    /// <summary>Answers each request with the next queued (status, body) and keeps the bodies sent.</summary>
    private sealed class Replay(params (int, string)[] answers) : IDeviceTransport
    {
        /// <summary>
        /// The pairs are given out in order; a request beyond the last queued pair makes Dequeue
        /// throw InvalidOperationException.
        /// </summary>
        private readonly Queue<(int, string)> _answers = new(answers);
        public List<JsonElement> Sent { get; } = new();
        public Task<(int status, string? body)> SendAsync(string baseUrl, string method, string path, string? header, string json, string fingerprint)
        {
            // Clone gives an element that stays valid apart from its parsed document, so tests can
            // read it later.
            Sent.Add(JsonDocument.Parse(json).RootElement.Clone());
            var (st, body) = _answers.Dequeue();
            return Task.FromResult<(int, string?)>((st, body));
        }
    }

    private static async Task<DeviceAgent> Enrolled(Replay net)
    {
        // A fixed posture replaces the real collection: firewall "true" and patchAgeDays "3". The
        // first check-in sends firewall as the string "true" and patchAgeDays as the number 3.
        var agent = Program.Create(net, () => new Dictionary<string, string> { ["firewall"] = "true", ["patchAgeDays"] = "3" });
        // Replay ignores the fingerprint, so any 64-character pin works; a successful enroll
        // returns (true, "").
        Assert.Equal((true, ""), await agent.EnrollAsync("https://m", new string('A', 64), "C"));
        return agent;
    }

    private const string Enroll = """{"deviceId":"d","deviceSecret":"s"}""";

    [Fact]
    public async Task Command_RunsOncePerId_AndItsResultIsKeptUntilDelivered()
    {
        // The same command id arrives twice in one answer and must run only once.
        const string twice = """{"commands":[{"id":"c1","type":"notify","message":"hallo"},{"id":"c1","type":"notify","message":"hallo"}]}""";
        // Trace: Sent[0] enroll; Sent[1] first check-in, answered with c1 twice; Sent[2] carries
        // c1's result but gets HTTP 500; Sent[3] sends the result again and gets 200; Sent[4]
        // sends no results.
        var net = new Replay((201, Enroll), (200, twice), (500, ""), (200, "{}"), (200, "{}"));
        var agent = await Enrolled(net);
        var (_, text) = await ConsoleCapture.Run(async () => { for (var i = 0; i < 4; i++) await agent.CheckInAsync(); return 0; });
        // Only one output line contains "hallo", so the duplicate did not run.
        Assert.Single(text.Split('\n'), l => l.Contains("hallo"));
        JsonElement Results(int i) => net.Sent[i].GetProperty("results");
        Assert.Empty(Results(1).EnumerateArray());
        // The failed check-in (HTTP 500) keeps the result; the next one carries it again, the one after that no more.
        foreach (var i in new[] { 2, 3 })
        {
            var sent = Assert.Single(Results(i).EnumerateArray());
            Assert.Equal("c1", sent.GetProperty("id").GetString());
            Assert.True(sent.GetProperty("ok").GetBoolean());
        }
        Assert.Empty(Results(4).EnumerateArray());
        Assert.Equal("true", net.Sent[1].GetProperty("posture").GetProperty("firewall").GetString());
        Assert.Equal(3, net.Sent[1].GetProperty("posture").GetProperty("patchAgeDays").GetInt32());
    }

    [Fact]
    public async Task UnsupportedCommand_ReportsFailureWithReason()
    {
        // An unknown command type is answered on the next check-in with ok = false and a non-empty
        // message.
        var net = new Replay((201, Enroll), (200, """{"commands":[{"id":"x","type":"reboot"}]}"""), (200, "{}"));
        var agent = await Enrolled(net);
        await ConsoleCapture.Run(async () => { await agent.CheckInAsync(); await agent.CheckInAsync(); return 0; });
        var sent = Assert.Single(net.Sent[2].GetProperty("results").EnumerateArray());
        Assert.False(sent.GetProperty("ok").GetBoolean());
        Assert.NotEqual("", sent.GetProperty("message").GetString());
    }

    [Theory]
    [InlineData(5, 60)]
    [InlineData(600, 600)]
    [InlineData(99999, 1800)]
    public async Task CheckInInterval_IsClamped(int given, int kept)
    {
        // The interval is clamped to 60..1800: 5 becomes 60, 600 stays 600, 99999 becomes 1800.
        var agent = await Enrolled(new Replay((201, Enroll), (200, $$"""{"nextCheckInSeconds":{{given}}}""")));
        Assert.True((await agent.CheckInAsync()).ok);
        Assert.Equal(kept, agent.State.IntervalSeconds);
    }

    [Theory]
    [InlineData(401, "abgelehnt")]
    [InlineData(400, "abgelehnt")]
    [InlineData(500, "HTTP 500")]
    [InlineData(200, "nicht lesbar")]
    public async Task FailedCheckIn_KeepsVerdict_AndRecordsError(int status, string error)
    {
        // The first check-in stores compliant; the second gets the given status with an HTML body.
        // 401 and 400 read "abgelehnt", 500 reads "HTTP 500", and a 200 it cannot parse reads
        // "nicht lesbar".
        var agent = await Enrolled(new Replay((201, Enroll), (200, """{"status":"compliant","access":true}"""), (status, "<html>")));
        await agent.CheckInAsync();
        var (ok, reason) = await agent.CheckInAsync();
        Assert.False(ok);
        Assert.Contains(error, reason);
        // A failed check-in keeps the last verdict and stores its reason as LastError.
        Assert.Equal("compliant", agent.State.Status);
        Assert.Equal(reason, agent.State.LastError);
    }

    [Fact]
    public async Task CorruptStateFile_StartsUnenrolled()
    {
        Directory.CreateDirectory(_t["state"]);
        // A device.json that is not valid JSON must leave the agent unenrolled instead of
        // throwing.
        File.WriteAllText(Path.Combine(_t["state"], "device.json"), "{ kaputt");
        var agent = Program.Create(new Replay());
        Assert.False(agent.State.Enrolled);
        // With no state, check-in returns "Nicht eingerichtet."; the empty Replay has no answer to
        // give.
        Assert.Equal((false, "Nicht eingerichtet."), await agent.CheckInAsync());
    }

    [Fact]
    public void MacPosture_SecureBootFollowsTheHardwareReport()
    {
        // A shell script named system_profiler, put first on PATH, stands for the real tool and
        // reports no secure boot, so CollectMac must give secureBoot "false".
        var tool = _t.Write("bin/system_profiler", "#!/bin/sh\necho 'Secure Boot: No Security'\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", _t["bin"] + ":" + path);
        try { Assert.Equal("false", UnixPosture.CollectMac()["secureBoot"]); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void Secret_RoundTrips_AndRefusesOtherKeyOrTampering()
    {
        // Secret.KeyFile picks the key; protecting gives text unlike the input, and unprotecting
        // with the same key gives back the non-ASCII input.
        Secret.KeyFile = _t["a.key"];
        var p = Secret.Protect("geheim-ü");
        Assert.NotEqual("geheim-ü", p);
        Assert.Equal("geheim-ü", Secret.Unprotect(p));
        // A missing value unprotects to an empty string.
        Assert.Equal("", Secret.Unprotect(null));
        var bytes = Convert.FromBase64String(p);
        // Flipping one bit of the last byte must make Unprotect throw FormatException, as must
        // input that is not Base64 and a blob protected under a different key file.
        bytes[^1] ^= 1;
        Assert.Throws<FormatException>(() => Secret.Unprotect(Convert.ToBase64String(bytes)));
        Assert.Throws<FormatException>(() => Secret.Unprotect("kein base64!"));
        Secret.KeyFile = _t["b.key"];
        Assert.Throws<FormatException>(() => Secret.Unprotect(p));
    }
}
