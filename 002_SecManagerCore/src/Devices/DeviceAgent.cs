/*
 * Runs the office PC side of device management: it enrolls with the master over HTTPS pinned to a
 * SHA-256 certificate fingerprint, then checks in periodically with posture data and runs the
 * commands each answer carries. DeviceAgentState is the JSON-persisted record that DeviceAgent
 * loads in its constructor, hands out as a copy through State and rewrites through Save after each
 * change. Every request goes through IDeviceTransport, whose HTTPS implementation
 * PinnedDeviceTransport turns connection and pin failures into IOException, while DeviceApi
 * supplies paths, JSON bodies and error texts. EnrollLink parses the bootstrap link whose url,
 * fingerprint and code feed EnrollAsync, and Probe reads a server's fingerprint so it can be
 * compared before enrolling. Command results stay buffered in memory until a check-in receives a
 * 2xx answer.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using SecManager.Core.Util;

namespace SecManager.Core.Devices;

/// <summary>
/// Persisted state of one office PC's device agent.
/// </summary>
public sealed class DeviceAgentState
{
    /// <summary>
    /// Set together by EnrollAsync from its url and fingerprint arguments; every later request uses
    /// them as base URL and pin.
    /// </summary>
    public string BaseUrl { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    /// <summary>
    /// Empty means not enrolled (see Enrolled); the device header is this id, a dot, and the
    /// unprotected secret.
    /// </summary>
    public string DeviceId { get; set; } = "";
    public string MasterName { get; set; } = "";
    /// <summary>
    /// Stays at 300 until a check-in answer carries nextCheckInSeconds, which CheckInAsync clamps
    /// to 60..1800.
    /// </summary>
    public int IntervalSeconds { get; set; } = 300;
    /// <summary>Protected device secret.</summary>
    public string? SecretProtected { get; set; }

    // Last answer (device side, for display)
    public string Status { get; set; } = "";
    public string Reason { get; set; } = "";
    /// <summary>
    /// Replaced, not merged, on each parsed check-in answer; it is emptied when the answer has no
    /// failed array.
    /// </summary>
    public List<string> Failed { get; set; } = new();
    /// <summary>
    /// Written by Fail and cleared after every successful check-in.
    /// </summary>
    public string LastError { get; set; } = "";
    /// <summary>
    /// Local time from DateTime.Now, unlike EnrolledAt, which is UTC.
    /// </summary>
    public DateTime? LastCheckin { get; set; }
    /// <summary>
    /// True only when the answer's access property is the JSON literal true; a string "true" gives
    /// false.
    /// </summary>
    public bool Access { get; set; }
    public string? VpnUsernameSuggested { get; set; }
    /// <summary>
    /// ISO 8601 round-trip text of the UTC enrollment time, written by EnrollAsync.
    /// </summary>
    public string EnrolledAt { get; set; } = "";

    /// <summary>
    /// Both the id and the protected secret must be present; Unenroll replaces the whole state, so
    /// this turns false.
    /// </summary>
    public bool Enrolled => DeviceId.Length > 0 && !string.IsNullOrEmpty(SecretProtected);
}

/// <summary>One request of the device agent to the master, answered with HTTP status and body.
/// Enrollment sends no device header (null).</summary>
public interface IDeviceTransport
{
    /// <summary>
    /// The pin travels with every call, so the transport keeps no per-device state; the agent's
    /// methods treat IOException and OperationCanceledException from here as an unreachable master.
    /// </summary>
    Task<(int status, string? body)> SendAsync(string baseUrl, string method, string path, string? header, string json, string fingerprint);
}

/// <summary>Paths, JSON bodies and error texts of the master's device API.</summary>
public static class DeviceApi
{
    /// <summary>
    /// For example, Path("checkin") gives /api/device/checkin, which the transport appends to the
    /// base URL after trimming its trailing slashes.
    /// </summary>
    public static string Path(string name) => "/api/device/" + name;

    public static string Json(object body) => JsonSerializer.Serialize(body);

    /// <summary>The master's "error" text from a JSON body, else the fallback.</summary>
    public static string Err(string? body, string fallback)
    {
        try
        {
            // A null body is parsed as an empty string, which throws JsonException and so leads to
            // the fallback.
            using var doc = JsonDocument.Parse(body ?? "");
            // Only a non-empty string "error" on an object root counts; an array root, a numeric
            // error or an empty string all yield the fallback.
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var e)
                && e.ValueKind == JsonValueKind.String && e.GetString() is { Length: > 0 } text) return text;
        }
        catch (JsonException) { }
        return fallback;
    }
}

/// <summary>HTTPS to the appliance with fingerprint pinning: the pin is the
/// SHA-256 of the certificate's DER encoding.</summary>
public sealed class PinnedDeviceTransport : IDeviceTransport
{
    /// <summary>
    /// Drops every non-hex character and uppercases the rest, so "ab:cd" becomes "ABCD"; a SHA-256
    /// pin then has exactly 64 digits, in the same uppercase form Convert.ToHexString produces.
    /// </summary>
    public static string Norm(string fp) => System.Text.RegularExpressions.Regex.Replace(fp ?? "", "[^0-9A-Fa-f]", "").ToUpperInvariant();

    /// <summary>
    /// A fresh client is built for each request; its callback replaces the normal chain validation
    /// and accepts the server only when the certificate's SHA-256 hex equals the normalized pin,
    /// while a pin that is not 64 hex digits rejects every certificate.
    /// </summary>
    private static HttpClient Client(string fp)
    {
        var h = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback =
                (_, cert, _, _) => cert != null && Norm(fp).Length == 64
                    && string.Equals(Convert.ToHexString(cert.GetCertHash(HashAlgorithmName.SHA256)),
                        Norm(fp), StringComparison.Ordinal)
        };
        // The client owns the handler, so disposing the client in Post or Get also releases the
        // handler with its callback.
        return new HttpClient(h) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>A failed connection or a refused pin comes out as IOException, which the agent
    /// reports as "not reachable".</summary>
    public async Task<(int status, string? body)> SendAsync(string baseUrl, string method, string path, string? header, string json, string fingerprint)
    {
        var url = baseUrl.TrimEnd('/') + path;
        // HttpRequestException, which a refused pin also raises, is rewrapped as IOException with
        // the inner message appended; a timeout surfaces as TaskCanceledException, which callers
        // catch as OperationCanceledException.
        try
        {
            // Any method other than "GET" is sent as POST; a null header becomes empty, so no
            // device header is added.
            return method == "GET" ? await Get(url, header ?? "", fingerprint).ConfigureAwait(false)
                : await Post(url, header ?? "", json, fingerprint).ConfigureAwait(false);
        }
        catch (HttpRequestException e) { throw new IOException(e.Message + (e.InnerException is { } i ? " " + i.Message : ""), e); }
    }

    /// <summary>
    /// Non-success status codes are returned rather than thrown, so callers decide by the status
    /// number.
    /// </summary>
    public async Task<(int status, string body)> Post(string url, string header, string json, string fp)
    {
        using var c = Client(fp);
        using var r = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        if (header.Length > 0)
        {
            // The value is the device id and secret joined by a dot, as built by
            // DeviceAgent.Header.
            r.Headers.Add("X-SEC-Device", header);
        }
        using var resp = await c.SendAsync(r).ConfigureAwait(false);
        return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
    }

    /// <summary>
    /// Same as Post but without a body; the json argument of SendAsync is ignored for GET.
    /// </summary>
    public async Task<(int status, string body)> Get(string url, string header, string fp)
    {
        using var c = Client(fp);
        using var r = new HttpRequestMessage(HttpMethod.Get, url);
        if (header.Length > 0)
        {
            r.Headers.Add("X-SEC-Device", header);
        }
        using var resp = await c.SendAsync(r).ConfigureAwait(false);
        return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
    }

    /// <summary>TOFU probe: read the certificate the server presents without
    /// trusting it, for the admin to compare against their out-of-band copy
    /// of the TLS fingerprint. Null when nothing is listening.</summary>
    public static async Task<string?> Probe(string baseUrl)
    {
        // Filled in inside the validation callback, which runs during the TLS handshake before the
        // request fails.
        string? fp = null;
        try
        {
            using var h = new HttpClient(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
                {
                    fp = cert == null ? null : Convert.ToHexString(cert.GetCertHash(HashAlgorithmName.SHA256));
                    // Rejecting the certificate aborts the connection after the hash has been
                    // recorded, so no HTTP request is sent.
                    return false;
                }
            })
            { Timeout = TimeSpan.FromSeconds(10) };
            // The resulting HttpRequestException is expected and swallowed below; the answer is
            // carried in fp.
            using var resp = await h.GetAsync(baseUrl.TrimEnd('/') + "/").ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
        }
        // Null when the callback never ran, for example when nothing is listening or the 10-second
        // timeout expires.
        return fp;
    }
}

/// <summary>The device-first bootstrap link the admin hands over once:
/// secdev://enroll?url=...&amp;fp=...&amp;code=... The fingerprint rides in the
/// link itself.</summary>
public sealed record EnrollLink(string Url, string Fingerprint, string Code)
{
    /// <summary>
    /// Returns null instead of throwing for any input it does not accept.
    /// </summary>
    public static EnrollLink? Parse(string? text)
    {
        if (!Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out var u)
            || u.Scheme != "secdev" || u.Host != "enroll")
        {
            return null;
        }
        // ParseQueryString URL-decodes the values, so the url parameter may itself arrive
        // percent-encoded.
        var q = System.Web.HttpUtility.ParseQueryString(u.Query);
        var url = q["url"] ?? "";
        var fp = q["fp"] ?? "";
        var code = q["code"] ?? "";
        // Requires an https target, a fingerprint that normalizes to 64 hex digits and a non-empty
        // code; for example, 32 colon-separated byte pairs normalize to 64 digits.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || PinnedDeviceTransport.Norm(fp).Length != 64 || code.Length <= 0)
        {
            return null;
        }
        // The stored fingerprint is already normalized, so colons or lowercase letters in the link
        // make no difference later.
        return new EnrollLink(url, PinnedDeviceTransport.Norm(fp), code);
    }
}

/// <summary>
/// Device-Agent. Enrollment per Code + Fingerprint-Pinning; Check-in mit Geräte-Geheimnis und Posture.
/// Kein Softwareinventar, keine Ereignisweiterleitung; der VPN-Zustand wird als `unbekannt` gemeldet.
/// Anstehende Befehle werden je CommandId nur einmal ausgeführt; ihre Ergebnisse bleiben gepuffert,
/// bis ein Check-in sie erfolgreich übermittelt hat.
/// </summary>
public sealed class DeviceAgent : IDisposable
{
    public const string Version = "2.0";
    /// <summary>
    /// Indented output for the state file; case-insensitive reading also loads property names whose
    /// casing differs.
    /// </summary>
    private static readonly JsonSerializerOptions J = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public string Platform { get; }
    /// <summary>
    /// Raised after enrollment, after unenrollment and after each successful check-in, always
    /// outside the lock.
    /// </summary>
    public event Action? Changed;

    private readonly string _file;
    private readonly IDeviceTransport _net;
    private readonly Func<Dictionary<string, string>> _posture;
    /// <summary>
    /// Guards _s and _results; network calls and command execution run outside it.
    /// </summary>
    private readonly object _lock = new();
    private DeviceAgentState _s = new();
    /// <summary>
    /// Holds 0 or 1 and, through Interlocked, keeps CheckInAsync from running twice at once.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Volatile because the background loop from Start reads it while Dispose clears it from
    /// another thread.
    /// </summary>
    private volatile bool _loop;

    public string OsVersion { get; set; } = Environment.OSVersion.Version.ToString();
    /// <summary>Noch nicht übermittelte Befehlsergebnisse; bleiben offline gepuffert.</summary>
    private readonly List<(string id, bool ok, string msg)> _results = new();
    /// <summary>Führt Befehle via Plattform-Adapter aus; (ok, reason). Wird von der UI verdrahtet.</summary>
    public Func<string, string, (bool ok, string reason)>? OnCommand { get; set; }

    /// <summary>
    /// A file holding JSON null also gives a fresh state; errors other than JsonException while
    /// reading, such as IOException, propagate to the caller.
    /// </summary>
    public DeviceAgent(string stateFile, IDeviceTransport net, Func<Dictionary<string, string>> posture, string platform = "windows")
    {
        _file = stateFile; _net = net; _posture = posture; Platform = platform;
        try { if (File.Exists(_file)) _s = JsonSerializer.Deserialize<DeviceAgentState>(File.ReadAllText(_file), J) ?? new(); }
        catch (JsonException) { /* beschädigte Datei ⇒ unenrolled starten */ }
    }

    /// <summary>
    /// Returns a deep copy made by a JSON round trip under the lock, so callers never hold a
    /// reference to the live state.
    /// </summary>
    public DeviceAgentState State { get { lock (_lock) return JsonSerializer.Deserialize<DeviceAgentState>(JsonSerializer.Serialize(_s))!; } }

    /// <summary>
    /// Writes a .tmp file and moves it over the target, so the state file is replaced in one step;
    /// every caller holds _lock while calling it.
    /// </summary>
    private void Save() { Directory.CreateDirectory(Path.GetDirectoryName(_file)!); File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(_s, J)); File.Move(_file + ".tmp", _file, true); }

    /// <summary>
    /// Empty when not enrolled, in which case the transport sends no X-SEC-Device header.
    /// </summary>
    private string Header() { lock (_lock) return _s.Enrolled ? _s.DeviceId + "." + Secret.Unprotect(_s.SecretProtected) : ""; }

    /// <summary>Meldet kein Softwareinventar — `vorhanden` wäre irreführend und wird serverseitig abgelehnt.</summary>
    public async Task<(bool ok, string reason)> EnrollAsync(string url, string fingerprint, string code, string? name = null, string? model = null)
    {
        // The enrollment code travels in the body because no device header exists yet.
        var reqBody = new { code, hostname = Environment.MachineName, platform = Platform, osVersion = OsVersion, agentVersion = Version,
            deviceName = name ?? Environment.MachineName, model = model ?? "", assetTag = "",
            // Ehrlich nichts gemeldet. vorhanden darf nur mit Eintraegen gemeldet werden.
            softwareInventory = new { status = "unbekannt", reason = "Software-Inventar ist noch nicht implementiert.", entries = Array.Empty<object>() } };
        int st; string? body;
        // Sends a null header and pins to the caller's fingerprint, since nothing is stored yet.
        try { (st, body) = await _net.SendAsync(url, "POST", DeviceApi.Path("enroll"), null, DeviceApi.Json(reqBody), fingerprint).ConfigureAwait(false); }
        catch (Exception e) when (e is IOException or OperationCanceledException) { return (false, "Master nicht erreichbar: " + e.Message); }
        // Only 201 counts as enrolled; any other status, 200 included, is reported with the
        // master's error text.
        if (st == 201)
        {
            // A 201 body must hold deviceId and deviceSecret as strings; a missing property or
            // non-JSON body throws out of this method to the caller.
            using var doc = JsonDocument.Parse(body!); var j = doc.RootElement;
            lock (_lock)
            {
                _s.BaseUrl = url; _s.Fingerprint = fingerprint; _s.DeviceId = j.GetProperty("deviceId").GetString()!;
                // Only the protected form of the secret is persisted; Header reverses it for each
                // request.
                _s.SecretProtected = Secret.Protect(j.GetProperty("deviceSecret").GetString()!);
                _s.VpnUsernameSuggested = j.TryGetProperty("vpnUsernameSuggested", out var v) ? v.GetString() : null;
                // Save runs inside the lock, so the file matches the in-memory state.
                _s.EnrolledAt = DateTime.UtcNow.ToString("o"); Save();
            }
            Changed?.Invoke();
            return (true, "");
        }
        return (false, DeviceApi.Err(body, "Enrollment nicht möglich."));
    }

    /// <summary>Meldet die VPN-Fähigkeiten per Check-in an den Device-Service; dessen Antwort trägt
    /// die wg-quick-Konfiguration des Geräts (`vpnConfig`), die zurückgegeben wird.</summary>
    public async Task<(bool ok, string reason)> FetchVpnConfigAsync()
    {
        // Reuses the check-in endpoint with a minimal body: fixed capabilities, no posture and no
        // results.
        if (!_s.Enrolled) return (false, "Nicht eingerichtet.");
        var body = DeviceApi.Json(new { capabilities = new { remoteCommands = true, vpnFetch = true, vpnApply = true, softwareInventory = false, logForwarding = false }, vpn = new { status = "unbekannt", lastApplyResult = "" } });
        try
        {
            // Buffered results in _results are neither sent nor removed here, so they still go out
            // with the next CheckInAsync.
            var (st, answer) = await _net.SendAsync(_s.BaseUrl, "POST", DeviceApi.Path("checkin"), Header(), body, _s.Fingerprint).ConfigureAwait(false);
            if (st is < 200 or >= 300) return (false, $"VPN-Abruf fehlgeschlagen (HTTP {st}).");
            using var doc = JsonDocument.Parse(answer ?? "");
            // On success the reason slot carries the wg-quick configuration text itself, not an
            // error message.
            return doc.RootElement.TryGetProperty("vpnConfig", out var c) && c.GetString() is { Length: > 0 } conf
                ? (true, conf) : (false, "Der Master hat keine VPN-Konfiguration geliefert.");
        }
        catch (Exception e) when (e is IOException or OperationCanceledException) { return (false, "Device-Service nicht erreichbar: " + e.Message); }
        catch (JsonException) { return (false, "Antwort des Device-Service nicht lesbar."); }
    }

    /// <summary>Lokalen Gerätezustand und gepufferte Ergebnisse löschen + zurück in Ersteinrichtung.</summary>
    public void Unenroll() { lock (_lock) { _s = new(); _results.Clear(); Save(); } Changed?.Invoke(); }

    /// <summary>Check-in mit Posture und gepufferten Ergebnissen; übernimmt den Takt und führt neue Befehle aus.</summary>
    public async Task<(bool ok, string reason)> CheckInAsync()
    {
        // Lets only one check-in run at a time; an overlapping call from the timer loop or the UI
        // returns at once instead of waiting.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return (false, "Check-in läuft bereits.");
        try
        {
            // The busy flag is still released in finally on this early return.
            if (!_s.Enrolled) return (false, "Nicht eingerichtet.");
            Dictionary<string, string> f;
            try
            {
                // A throwing posture provider does not stop the check-in; every posture field is
                // then sent as null.
                f = _posture();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                AppLog.Line("Geraeteagent: Windows-Posture nicht vollstaendig ermittelbar.", "geraeteagent", "language-windows-posture-failed");
                f = new Dictionary<string, string>();
            }
            List<(string id, bool ok, string msg)> pending;
            // A snapshot of the buffered results; only these are removed after a 2xx, so results
            // added meanwhile survive.
            lock (_lock) pending = _results.ToList();
            // Without an OnCommand handler the agent advertises no remote commands or VPN support
            // and reports the endpoint agent as not installed. Missing posture keys are sent as
            // null, and patchAgeDays and openAlerts go out as numbers only when they parse as int,
            // so "12" gives 12 but "12d" gives null.
            var capabilities = new
            {
                remoteCommands = OnCommand != null, vpnFetch = OnCommand != null, vpnApply = OnCommand != null,
                softwareInventory = false,
                logForwarding = false,
            };
            (var st, var body) = await _net.SendAsync(_s.BaseUrl, "POST", DeviceApi.Path("checkin"), Header(), DeviceApi.Json(new
            {
                agentVersion = Version,
                // Ergebnisse früherer Befehle, die der Server noch nicht erhalten hat.
                results = pending.Select(r => new { id = r.id, ok = r.ok, message = r.msg }).ToArray(),
                capabilities,
                posture = new
                {
                    firewall = f.TryGetValue("firewall", out var v) ? v : null,
                    antivirus = f.TryGetValue("antivirus", out v) ? v : null,
                    endpointSecurityAgent = capabilities.remoteCommands ? new { installed = true, reason = "" } : new { installed = false, reason = "Notfallagent nicht verfügbar." },
                    diskEncryption = f.TryGetValue("diskEncryption", out v) ? v : null,
                    osUpToDate = f.TryGetValue("osUpToDate", out v) ? v : null,
                    patchAgeDays = f.TryGetValue("patchAgeDays", out v) && int.TryParse(v, out var n) ? (int?)n : null,
                    screenLock = f.TryGetValue("screenLock", out v) ? v : null,
                    remoteDesktop = f.TryGetValue("remoteDesktop", out v) ? v : null,
                    secureBoot = f.TryGetValue("secureBoot", out v) ? v : null,
                    tpm = f.TryGetValue("tpm", out v) ? v : null,
                    sshPasswordAuth = f.TryGetValue("sshPasswordAuth", out v) ? v : null,
                    openAlerts = f.TryGetValue("openAlerts", out v) && int.TryParse(v, out var oa) ? (int?)oa : null,
                },
                vpn = new { configured = false, status = "unbekannt" },
            }), _s.Fingerprint).ConfigureAwait(false);
            // The master refused the device id or secret; the local state stays enrolled and only
            // the error is recorded.
            if (st is 401 or 403) return Fail("Gerät vom Device-Service abgelehnt.");
            // A 400 answer is logged without its body and reported with a generic text.
            if (st == 400)
            {
                AppLog.Line("Geraeteagent: Check-in wurde serverseitig abgelehnt; verlinkter Telemetrieinhalt nicht angezeigt.", "geraeteagent", "language-checkin-rejected");
                return Fail("Check-in abgelehnt.");
            }
            // Any other non-2xx status, redirects included, fails, and the buffered results stay
            // for the next attempt.
            if (st is < 200 or >= 300) return Fail($"Check-in fehlgeschlagen (HTTP {st}).");
            // Tuple equality compares id, ok and msg, so only the exact entries that were sent are
            // dropped.
            lock (_lock) _results.RemoveAll(r => pending.Contains(r));
            // An empty 2xx body is treated as an empty object and still counts as success.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var j = doc.RootElement;
            var commands = new List<(string id, string type, string message)>();
            if (j.ValueKind == JsonValueKind.Object)
            {
                // For example, 30 becomes 60 and 3600 becomes 1800; a missing or non-integer value
                // leaves the interval unchanged.
                if (j.TryGetProperty("nextCheckInSeconds", out var next) && next.TryGetInt32(out var secs))
                    lock (_lock) { _s.IntervalSeconds = Math.Clamp(secs, 60, 1800); Save(); }
                // A missing message becomes empty, and a JSON null id or type becomes an empty
                // string.
                if (j.TryGetProperty("commands", out var list) && list.ValueKind == JsonValueKind.Array)
                    commands.AddRange(list.EnumerateArray().Select(c => (c.GetProperty("id").GetString() ?? "", c.GetProperty("type").GetString() ?? "", c.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "")));
                // Der Master urteilt über das Gerät; sein Urteil bleibt für `status` und die Anzeige stehen.
                lock (_lock)
                {
                    // Status, access, reason and failed are overwritten on every parsed answer, so
                    // a field the master omits resets to empty or false; masterName alone keeps
                    // its old value when absent.
                    _s.Status = j.TryGetProperty("status", out var sv) ? sv.GetString() ?? "" : "";
                    _s.Access = j.TryGetProperty("access", out var av) && av.ValueKind == JsonValueKind.True;
                    _s.Reason = j.TryGetProperty("reason", out var rv) ? rv.GetString() ?? "" : "";
                    _s.Failed = j.TryGetProperty("failed", out var fv) && fv.ValueKind == JsonValueKind.Array ? fv.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new();
                    if (j.TryGetProperty("masterName", out var mv)) _s.MasterName = mv.GetString() ?? "";
                }
            }
            // Recorded before the commands run, so a slow command does not hold back marking the
            // check-in as successful.
            lock (_lock) { _s.LastCheckin = DateTime.Now; _s.LastError = ""; Save(); }
            // Jeder Befehl wird je CommandId nur einmal ausgeführt; das Ergebnis geht mit dem nächsten Check-in raus.
            foreach (var (id, type, message) in commands)
            {
                bool done;
                // A command whose id is still in the buffer is skipped, so a command re-sent
                // before its result reaches the master runs only once; once the result has been
                // delivered and removed, the same id would run again.
                lock (_lock) done = _results.Exists(r => r.id == id);
                if (done) continue;
                // Without a handler each command fails with the reason vpn.remote_unknown;
                // commands run synchronously on the check-in path, outside the lock.
                var (ok, reason) = OnCommand != null ? OnCommand(type, message) : (false, "vpn.remote_unknown");
                // Successful results carry an empty message.
                lock (_lock) _results.Add((id, ok, ok ? "" : reason));
            }
            Changed?.Invoke();
            return (true, "");
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException)
        {
            // IO errors, timeouts and cancellation count as offline; the buffered results are kept
            // for the next tick.
            AppLog.Line("Geraeteagent: Device-Service ist nicht erreichbar; naechster Takt wird versucht.", "geraeteagent", "language-checkin-offline");
            return Fail("Device-Service nicht erreichbar (nächster Takt).");
        }
        catch (JsonException)
        {
            // Also covers a 2xx answer whose body is not valid JSON.
            return Fail("Antwort des Device-Service nicht lesbar.");
        }
        finally
        {
            // Releases the busy flag on every path, early returns and exceptions included.
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>Hält den Fehler eines Check-ins für `status` fest.</summary>
    private (bool ok, string reason) Fail(string reason)
    {
        // The failure is persisted, so the status display still shows it after a restart.
        lock (_lock) { _s.LastError = reason; Save(); }
        return (false, reason);
    }

    /// <summary>Startet den periodischen Check-in (erster Takt nach 10 s, danach im vom Server vorgegebenen Intervall, mindestens 60 s).</summary>
    public void Start()
    {
        // A second Start while the loop runs does nothing.
        if (_loop) return;
        _loop = true;
        Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            while (_loop)
            {
                // CheckInAsync already reports most failures as tuples; this catch covers whatever
                // it lets through.
                try { await CheckInAsync().ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { /* ein fehlgeschlagener Takt beendet die Schleife nicht */ }
                // The interval is read again after every tick, so a new value from the master
                // applies to the very next wait.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(60, State.IntervalSeconds))).ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Stops the loop only after its current delay ends; a check-in already in flight is not
    /// cancelled.
    /// </summary>
    public void Dispose() { _loop = false; }
}
