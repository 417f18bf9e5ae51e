/*
 * Tests the suite licence check and the settings link to the suite host. Suite tokens are built by
 * hand as INZ1, a key fingerprint, a payload and a signature over the first three parts, and are
 * checked against a trusted list that holds only the test key. A one-shot named-pipe server
 * answers a settings request, and the fetched JSON is applied to AppSettings, which must take only
 * known keys whose values have the right type and range. Dispose clears the environment variables
 * the tests set, so later tests in the collection start without them.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SecManager.Core;
using SecManager.Core.Licensing;
using SecManager.Core.Suite;

namespace SecManager.Tests.Licensing;

/// <summary>The suite licence and the suite link. The suite host is another program: the test
/// plays it with a pipe server of its own, and signs suite licences with its own key.</summary>
[Collection("Console")]   // sets TALVITIX_* environment variables
public sealed class SuiteTests : IDisposable
{
    private readonly TempDir _t = new();
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Pairs the fingerprint testkey1 with the test's public key, so a token naming any other
    /// fingerprint finds no key.
    /// </summary>
    private (string fp, string pub)[] Trusted => [("testkey1", Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()))];

    public void Dispose()
    {
        foreach (var v in new[] { "TALVITIX_LICENSE", "TALVITIX_SUITE_PIPE", "TALVITIX_SUITE_TOKEN" })
            Environment.SetEnvironmentVariable(v, null);
        _key.Dispose();
        _t.Dispose();
    }

    /// <summary>
    /// Base64url without padding, the encoding used for the payload and signature parts.
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private string SuiteToken(string payload, string fp = "testkey1")
    {
        // The signed bytes are the prefix, fingerprint and encoded payload joined by dots, and the
        // signature uses the fixed-length r||s format instead of DER.
        var head = $"INZ1.{fp}.{B64(Encoding.UTF8.GetBytes(payload))}";
        return head + "." + B64(_key.SignData(Encoding.UTF8.GetBytes(head), HashAlgorithmName.SHA256,
                                               DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    /// <summary>One answer of the suite host: settings for the right token, a refusal otherwise.</summary>
    private static async Task Host(string pipe, string token, string settings)
    {
        // A single instance limited to the current user; the 10-second wait keeps the host task
        // from hanging when no client connects.
        using var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                                                     PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
        // The exchange is one JSON line in and one out with "\n" endings, and AutoFlush sends the
        // answer at once.
        var reader = new StreamReader(server);
        var writer = new StreamWriter(server) { AutoFlush = true, NewLine = "\n" };
        using var req = JsonDocument.Parse((await reader.ReadLineAsync())!);
        // Settings go out only for the id settings.get with the matching auth value; any other
        // request gets ok false.
        var ok = req.RootElement.GetProperty("id").GetString() == "settings.get"
              && req.RootElement.GetProperty("auth").GetString() == token;
        // The settings text is parsed and serialized again so that it fits on the single answer
        // line as the settings object.
        await writer.WriteLineAsync(ok ? $$"""{"ok":true,"settings":{{JsonSerializer.Serialize(JsonDocument.Parse(settings).RootElement)}}}""" : """{"ok":false}""");
    }

    /// <summary>
    /// Each payload is checked at the same instant. Features must hold secmanager in any case, or
    /// *, and the token is refused when the expires value lies before that instant or when no
    /// features are given; a missing expires is accepted.
    /// </summary>
    [Theory]
    [InlineData("""{"features":["secmanager"],"expires":"2030-01-01T00:00:00Z"}""", true)]
    [InlineData("""{"features":["*"]}""", true)]
    [InlineData("""{"features":["other","SecManager"]}""", true)]
    [InlineData("""{"features":["other"]}""", false)]
    [InlineData("""{"features":["secmanager"],"expires":"2025-12-31T00:00:00Z"}""", false)]
    [InlineData("""{"expires":"2030-01-01T00:00:00Z"}""", false)]
    public void SuiteLicence_GrantsThisProductWhileUnexpired(string payload, bool grants)
        => Assert.Equal(grants, SuiteLicense.GrantsPremium(SuiteToken(payload), new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero), Trusted));

    [Fact]
    public void SuiteLicence_NeedsATrustedKeyAndAnIntactSignature()
    {
        // Three refusals: a fingerprint that is not trusted, a payload swapped after signing, and
        // an extra leading INZ1 part.
        var now = DateTimeOffset.UtcNow;
        var tok = SuiteToken("""{"features":["*"]}""");
        Assert.False(SuiteLicense.GrantsPremium(SuiteToken("""{"features":["*"]}""", "other"), now, Trusted));
        var parts = tok.Split('.');
        parts[2] = B64(Encoding.UTF8.GetBytes("""{"features":["*"],"x":1}"""));
        Assert.False(SuiteLicense.GrantsPremium(string.Join('.', parts), now, Trusted));
        Assert.False(SuiteLicense.GrantsPremium("INZ1." + tok, now, Trusted));

        // The environment is checked against the built-in keys only, so the test's own token opens nothing.
        Environment.SetEnvironmentVariable("TALVITIX_LICENSE", tok);
        Assert.False(SuiteLicense.GrantsPremium());
        // A LicenseService given the test key as its public key also stays Free with that suite
        // token in the environment.
        Assert.Equal(Edition.Free, new LicenseService(_t["license.txt"], Trusted[0].pub, () => "0123456789abcdef").Edition);
    }

    [Fact]
    public async Task SuiteLink_FetchesSettingsFromTheHostAndAppliesThem()
    {
        // A fresh pipe name per run keeps repeated or parallel runs apart.
        var pipe = "sectest-" + Guid.NewGuid().ToString("N")[..8];
        // The host task starts listening before the fetch and is awaited after it, so a failure on
        // the host side surfaces in the test.
        var host = Host(pipe, "geheim", """
            {"MonitorEnabled":true,"IntegrityIntervalMinutes":15,"HeartbeatUrl":"https://hb.example/x",
             "PolicyPath":"  ","Siem.Mode":"Syslog (TCP)","Siem.Port":6514,"Siem.Format":"RFC5424","Unbekannt":1}
            """);
        Environment.SetEnvironmentVariable("TALVITIX_SUITE_PIPE", pipe);
        Environment.SetEnvironmentVariable("TALVITIX_SUITE_TOKEN", "geheim");

        // Without arguments FetchSettings takes the pipe name and token from the two variables
        // just set.
        var json = SuiteLink.FetchSettings();
        await host;

        var s = AppSettings.Load(_t["cfg/settings.json"]);
        s.PolicyPath = "/etc/alt.json";
        // Seven of the eight keys apply and Unbekannt is ignored. The blank PolicyPath clears the
        // path set just before, so it reads back as null after Save and Load.
        Assert.Equal(7, SuiteLink.Apply(s, json!.Value));
        s.Save();
        var back = AppSettings.Load(_t["cfg/settings.json"]);
        Assert.Equal((true, 15, "https://hb.example/x", null, "Syslog (TCP)", 6514, "RFC5424"),
            (back.MonitorEnabled, back.IntegrityIntervalMinutes, back.HeartbeatUrl, back.PolicyPath,
             back.Siem.Mode, back.Siem.Port, back.Siem.Format));
        // A path that may not be read (here a folder, UnauthorizedAccessException as root) gives the defaults.
        Assert.False(AppSettings.Load(_t["cfg"]).MonitorEnabled);
    }

    [Fact]
    public async Task SuiteLink_IsNullWithoutAHostOrWithTheWrongToken()
    {
        // With no variables set, and with a pipe that nobody serves within 200 ms, the fetch gives
        // null; a wrong token draws the host's refusal, which is also null.
        Assert.Null(SuiteLink.FetchSettings());
        var pipe = "sectest-" + Guid.NewGuid().ToString("N")[..8];
        Assert.Null(SuiteLink.FetchSettings(pipe, "geheim", timeoutMs: 200));
        var host = Host(pipe, "geheim", "{}");
        Assert.Null(SuiteLink.FetchSettings(pipe, "falsch"));
        await host;
    }

    /// <summary>
    /// Accepted: a 5-minute interval, 168 hours, a 1-minute heartbeat and port 65535. Each other
    /// row is refused: 4 minutes, 1441 minutes, a fraction, a string in place of a number or bool,
    /// a key in the wrong case, mode, format or level values that do not match, token and folder
    /// keys, and an array root.
    /// </summary>
    [Theory]
    [InlineData("""{"IntegrityIntervalMinutes":5,"SignatureUpdateHours":168,"HeartbeatMinutes":1,"Siem.Port":65535}""", 4)]
    [InlineData("""{"IntegrityIntervalMinutes":4}""", 0)]
    [InlineData("""{"ProfileSyncMinutes":1441}""", 0)]
    [InlineData("""{"HeartbeatMinutes":30.5}""", 0)]
    [InlineData("""{"Siem.Port":"514"}""", 0)]
    [InlineData("""{"MonitorEnabled":"true"}""", 0)]
    [InlineData("""{"monitorEnabled":true}""", 0)]
    [InlineData("""{"Siem.Mode":"splunk hec"}""", 0)]
    [InlineData("""{"Siem.Format":"cef"}""", 0)]
    [InlineData("""{"Siem.MinLevel":"Alert"}""", 0)]
    [InlineData("""{"Siem.Token":"x","HeartbeatToken":"x","DownloadFolder":"/tmp"}""", 0)]
    [InlineData("""[{"MonitorEnabled":true}]""", 0)]
    public void SuiteLink_ApplyTakesOnlyKnownKeysInRange(string json, int applied)
    {
        var s = new AppSettings();
        // When nothing applies, the serialized settings before and after must be identical, so a
        // refused value changes nothing.
        var before = JsonSerializer.Serialize(s);
        Assert.Equal(applied, SuiteLink.Apply(s, JsonDocument.Parse(json).RootElement));
        if (applied == 0) Assert.Equal(before, JsonSerializer.Serialize(s));
    }
}
