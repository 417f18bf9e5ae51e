// STAND-IN for the NEMESIS Master's device service. The real master commands other machines and is
// not rebuilt here; this plain stand-in only lets nemesis-agent (004_SecManagerAgent) run on this
// machine. It speaks the API that the agent's code uses (DeviceApi.Path, X-SEC-Device header):
//   POST /api/device/enroll   code + device data → 201 {deviceId, deviceSecret, vpnUsernameSuggested}
//   POST /api/device/checkin  posture, command results → {status, access, reason, failed, masterName,
//                             nextCheckInSeconds, commands[{id,type,message}], vpnConfig}
// HTTPS on 127.0.0.1 with a self-signed certificate made at start (its SHA-256 fingerprint is
// printed), one enrollment code (printed). The device's state is worked out from the posture it
// sends against the required values (--require). A line typed on standard input ("notify TEXT",
// "scan", "report") queues that command once for every enrolled device. Devices live in memory only.
// The WireGuard keys are random: no tunnel server stands behind the configuration.
//   dotnet run --project stubs/DeviceMaster -- [--port 6889] [--require firewall=true,diskEncryption=true,osUpToDate=true]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

string? Opt(string name) => Array.IndexOf(args, "--" + name) is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var port = int.Parse(Opt("port") ?? "6889");
var require = (Opt("require") ?? "firewall=true,diskEncryption=true,osUpToDate=true")
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
    .Select(r => r.Split('=', 2)).ToDictionary(r => r[0], r => r.Length > 1 ? r[1].ToLowerInvariant() : "true");
var masterName = Environment.MachineName + " (stand-in)";

using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var req = new CertificateRequest("CN=NEMESIS Master stand-in", key, HashAlgorithmName.SHA256);
var san = new SubjectAlternativeNameBuilder();
san.AddIpAddress(IPAddress.Loopback);
san.AddDnsName("localhost");
req.CertificateExtensions.Add(san.Build());
using var made = req.CreateSelfSigned(DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddYears(1));
var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
var fp = Convert.ToHexString(cert.GetCertHash(HashAlgorithmName.SHA256));
var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8).Insert(4, "-");
var serverPublicKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
var devices = new Dictionary<string, Device>();
var gate = new object();
void Log(string text) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {text}");

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
var app = builder.Build();

app.MapGet("/", () => masterName);

app.MapPost("/api/device/enroll", async (HttpRequest http) =>
{
    using var doc = await JsonDocument.ParseAsync(http.Body);
    var j = doc.RootElement;
    if (Str(j, "code") != code) return Results.Json(new { error = "Enrollment-Code ungültig." }, statusCode: 403);
    var host = Str(j, "hostname") ?? "device";
    var d = new Device("dev-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(),
        Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), Str(j, "deviceName") ?? host, Str(j, "platform") ?? "");
    lock (gate) { d.Address = $"10.66.0.{devices.Count + 2}"; devices[d.Id] = d; }
    Log($"enrolled {d.Id} \"{d.Name}\" ({d.Platform} {Str(j, "osVersion")}, agent {Str(j, "agentVersion")})");
    return Results.Json(new { deviceId = d.Id, deviceSecret = d.Secret, vpnUsernameSuggested = host.ToLowerInvariant() }, statusCode: 201);
});

app.MapPost("/api/device/checkin", async (HttpRequest http) =>
{
    var parts = http.Headers["X-SEC-Device"].ToString().Split('.', 2);
    Device? d;
    lock (gate) d = devices.GetValueOrDefault(parts[0]);
    if (d == null || parts.Length < 2 || !CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(parts[1]), System.Text.Encoding.UTF8.GetBytes(d.Secret)))
        return Results.Json(new { error = "Gerät unbekannt." }, statusCode: 401);
    using var doc = await JsonDocument.ParseAsync(http.Body);
    var j = doc.RootElement;
    if (j.TryGetProperty("results", out var results))
        foreach (var r in results.EnumerateArray())
            Log($"{d.Id}: command {Str(r, "id")} → {(r.GetProperty("ok").GetBoolean() ? "ok" : "failed " + Str(r, "message"))}");
    object[] commands;
    lock (gate)
    {
        // Only a check-in with posture is judged; the VPN fetch reports capabilities alone.
        if (j.TryGetProperty("posture", out var posture))
        {
            d.Failed = require.Where(r => Value(posture, r.Key) != r.Value)
                .Select(r => Value(posture, r.Key) is { } got ? $"{r.Key}: {got} (verlangt {r.Value})" : $"{r.Key}: nicht gemeldet").ToList();
            d.Status = d.Failed.Count == 0 ? "compliant" : "noncompliant";
            Log($"{d.Id}: check-in → {d.Status}{(d.Failed.Count > 0 ? " (" + string.Join("; ", d.Failed) + ")" : "")}");
        }
        commands = d.Queue.ToArray();
        d.Queue.Clear();
    }
    var vpnConfig = $"[Interface]\nPrivateKey = {d.VpnKey}\nAddress = {d.Address}/32\n\n[Peer]\nPublicKey = {serverPublicKey}\n"
        + $"Endpoint = {http.Host.Host}:51820\nAllowedIPs = 10.66.0.0/24\nPersistentKeepalive = 25\n";
    return Results.Json(new
    {
        status = d.Status, access = d.Status == "compliant",
        reason = d.Failed.Count > 0 ? $"{d.Failed.Count} Vorgabe(n) nicht erfüllt" : "",
        failed = d.Failed, masterName, nextCheckInSeconds = 60, commands, vpnConfig,
    });
});

await app.StartAsync();
Console.WriteLine($"NEMESIS Master (stand-in) on https://127.0.0.1:{port}");
Console.WriteLine($"Fingerprint (SHA-256): {fp}");
Console.WriteLine($"Enrollment code: {code}");
Console.WriteLine($"Link: secdev://enroll?url={Uri.EscapeDataString($"https://127.0.0.1:{port}")}&fp={fp}&code={code}");
Console.WriteLine($"Required: {string.Join(", ", require.Select(r => r.Key + "=" + r.Value))}");
Console.WriteLine("Type a command to queue it for every device: notify TEXT | scan | report");
_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
    {
        var cmd = line.Trim().Split(' ', 2);
        if (cmd[0].Length == 0) continue;
        lock (gate)
            foreach (var d in devices.Values)
                d.Queue.Add(new { id = Guid.NewGuid().ToString("N")[..12], type = cmd[0], message = cmd.Length > 1 ? cmd[1] : "" });
        Log($"queued {cmd[0]} for {devices.Count} device(s)");
    }
});
await app.WaitForShutdownAsync();

static string? Str(JsonElement j, string name) => j.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
static string? Value(JsonElement posture, string name) =>
    posture.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString().ToLowerInvariant() : null;

sealed class Device(string id, string secret, string name, string platform)
{
    public string Id => id;
    public string Secret => secret;
    public string Name => name;
    public string Platform => platform;
    public string Address { get; set; } = "";
    public string Status { get; set; } = "unknown";
    public List<string> Failed { get; set; } = new();
    public List<object> Queue { get; } = new();
    /// <summary>WireGuard private key: 32 random bytes, clamped as Curve25519 wants.</summary>
    public string VpnKey { get; } = Convert.ToBase64String(Clamp(RandomNumberGenerator.GetBytes(32)));
    static byte[] Clamp(byte[] k) { k[0] &= 248; k[31] &= 127; k[31] |= 64; return k; }
}
