using System.IO;
using System.Text.Json;
using SecManager.Core.Util;

namespace SecManager.Core.Devices;

/// <summary>
/// Device-Agent (§66). Enrollment per Code + Fingerprint-Pinning; Check-in mit Geräte-Geheimnis und Posture.
/// Kein Softwareinventar, keine Ereignisweiterleitung; der VPN-Zustand wird als `unbekannt` gemeldet.
/// Anstehende Befehle werden je CommandId nur einmal ausgeführt; ihre Ergebnisse bleiben gepuffert,
/// bis ein Check-in sie erfolgreich übermittelt hat.
/// </summary>
public sealed class DeviceAgent : IDisposable
{
    public const string Version = "2.0";
    private static readonly JsonSerializerOptions J = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public string Platform { get; }
    public event Action? Changed;

    private readonly string _file;
    private readonly IDeviceTransport _net;
    private readonly Func<Dictionary<string, string>> _posture;
    private readonly object _lock = new();
    private DeviceAgentState _s = new();
    private int _busy;
    private volatile bool _loop;

    public string OsVersion { get; set; } = Environment.OSVersion.Version.ToString();
    /// <summary>Noch nicht übermittelte Befehlsergebnisse; bleiben offline gepuffert.</summary>
    private readonly List<(string id, bool ok, string msg)> _results = new();
    /// <summary>Führt Befehle via Plattform-Adapter aus (Schritt 3.2); (ok, reason). Wird von der UI verdrahtet.</summary>
    public Func<string, string, (bool ok, string reason)>? OnCommand { get; set; }

    public DeviceAgent(string stateFile, IDeviceTransport net, Func<Dictionary<string, string>> posture, string platform = "windows")
    {
        _file = stateFile; _net = net; _posture = posture; Platform = platform;
        try { if (File.Exists(_file)) _s = JsonSerializer.Deserialize<DeviceAgentState>(File.ReadAllText(_file), J) ?? new(); }
        catch (JsonException) { /* beschädigte Datei ⇒ unenrolled starten (§55.8) */ }
    }

    public DeviceAgentState State { get { lock (_lock) return JsonSerializer.Deserialize<DeviceAgentState>(JsonSerializer.Serialize(_s))!; } }

    private void Save() { Directory.CreateDirectory(Path.GetDirectoryName(_file)!); File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(_s, J)); File.Move(_file + ".tmp", _file, true); }

    private string Header() { lock (_lock) return _s.Enrolled ? _s.DeviceId + "." + Secret.Unprotect(_s.SecretProtected) : ""; }

    /// <summary>3.1 meldet kein Softwareinventar — `vorhanden` wäre irreführend und wird serverseitig abgelehnt.</summary>
    public async Task<(bool ok, string reason)> EnrollAsync(string url, string fingerprint, string code, string? name = null, string? model = null)
    {
        var reqBody = new { code, hostname = Environment.MachineName, platform = Platform, osVersion = OsVersion, agentVersion = Version,
            deviceName = name ?? Environment.MachineName, model = model ?? "", assetTag = "",
            // Ehrlich nichts gemeldet (§6.11.1 #32). vorhanden darf nur mit Eintraegen gemeldet werden.
            softwareInventory = new { status = "unbekannt", reason = "Software-Inventar ist noch nicht implementiert.", entries = Array.Empty<object>() } };
        (var st, var body) = await _net.SendAsync(url, "POST", DeviceApi.Path("enroll"), null, DeviceApi.Json(reqBody), fingerprint).ConfigureAwait(false);
        if (st == 201)
        {
            using var doc = JsonDocument.Parse(body!); var j = doc.RootElement;
            lock (_lock)
            {
                _s.BaseUrl = url; _s.Fingerprint = fingerprint; _s.DeviceId = j.GetProperty("deviceId").GetString()!;
                _s.SecretProtected = Secret.Protect(j.GetProperty("deviceSecret").GetString()!);
                _s.VpnUsernameSuggested = j.TryGetProperty("vpnUsernameSuggested", out var v) ? v.GetString() : null;
                _s.Enrolled = true; _s.EnrolledAt = DateTime.UtcNow.ToString("o"); Save();
            }
            Changed?.Invoke();
            return (true, "");
        }
        return (false, DeviceApi.Err(body, "Enrollment nicht möglich."));
    }

    /// <summary>Meldet die VPN-Fähigkeiten per Check-in an den Device-Service (Schritt 3.2).</summary>
    public async Task<(bool ok, string reason)> FetchVpnConfigAsync()
    {
        if (!_s.Enrolled) return (false, "Nicht eingerichtet.");
        var body = DeviceApi.Json(new { capabilities = new { remoteCommands = true, vpnFetch = true, vpnApply = true, softwareInventory = false, logForwarding = false }, vpn = new { status = "unbekannt", lastApplyResult = "" } });
        var (st, _) = await _net.SendAsync(_s.BaseUrl, "POST", DeviceApi.Path("checkin"), Header(), body, _s.Fingerprint).ConfigureAwait(false);
        return st is >= 200 and < 300 ? (true, "") : (false, $"VPN-Abruf fehlgeschlagen (HTTP {st}).");
    }

    /// <summary>§66.9: lokalen Gerätezustand löschen + zurück in Ersteinrichtung.</summary>
    public void Unenroll() { lock (_lock) { _s = new(); Save(); } Changed?.Invoke(); }

    /// <summary>Check-in mit Posture und gepufferten Ergebnissen; übernimmt den Takt und führt neue Befehle aus.</summary>
    public async Task<(bool ok, string reason)> CheckInAsync()
    {
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return (false, "Check-in läuft bereits.");
        try
        {
            if (!_s.Enrolled) return (false, "Nicht eingerichtet.");
            Dictionary<string, string> f;
            try
            {
                f = _posture();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                AppLog.Line("Geraeteagent: Windows-Posture nicht vollstaendig ermittelbar.", "geraeteagent", "language-windows-posture-failed");
                f = new Dictionary<string, string>();
            }
            List<(string id, bool ok, string msg)> pending;
            lock (_lock) pending = _results.ToList();
            var capabilities = new
            {
                remoteCommands = OnCommand != null, vpnFetch = OnCommand != null, vpnApply = OnCommand != null,
                softwareInventory = false,
                logForwarding = false,
            };
            (var st, var body) = await _net.SendAsync(_s.BaseUrl, "POST", DeviceApi.Path("checkin"), Header(), DeviceApi.Json(new
            {
                agentVersion = Version,
                // Ergebnisse früherer Befehle, die der Server noch nicht erhalten hat (§66.14).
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
            if (st is 401 or 403) return (false, "Gerät vom Device-Service abgelehnt.");
            if (st == 400)
            {
                AppLog.Line("Geraeteagent: Check-in wurde serverseitig abgelehnt; verlinkter Telemetrieinhalt nicht angezeigt.", "geraeteagent", "language-checkin-rejected");
                return (false, "Check-in abgelehnt.");
            }
            if (st is < 200 or >= 300) return (false, $"Check-in fehlgeschlagen (HTTP {st}).");
            lock (_lock) _results.RemoveAll(r => pending.Contains(r));
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var j = doc.RootElement;
            var commands = new List<(string id, string type, string message)>();
            if (j.ValueKind == JsonValueKind.Object)
            {
                if (j.TryGetProperty("nextCheckInSeconds", out var next) && next.TryGetInt32(out var secs))
                    lock (_lock) { _s.IntervalSeconds = Math.Clamp(secs, 60, 1800); Save(); }
                if (j.TryGetProperty("commands", out var list) && list.ValueKind == JsonValueKind.Array)
                    commands.AddRange(list.EnumerateArray().Select(c => (c.GetProperty("id").GetString() ?? "", c.GetProperty("type").GetString() ?? "", c.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "")));
            }
            // Jeder Befehl wird je CommandId nur einmal ausgeführt; das Ergebnis geht mit dem nächsten Check-in raus.
            foreach (var (id, type, message) in commands)
            {
                bool done;
                lock (_lock) done = _results.Exists(r => r.id == id);
                if (done) continue;
                var (ok, reason) = OnCommand != null ? OnCommand(type, message) : (false, "vpn.remote_unknown");
                lock (_lock) _results.Add((id, ok, ok ? "" : reason));
            }
            Changed?.Invoke();
            return (true, "");
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException)
        {
            AppLog.Line("Geraeteagent: Device-Service ist nicht erreichbar; naechster Takt wird versucht.", "geraeteagent", "language-checkin-offline");
            return (false, "Device-Service nicht erreichbar (nächster Takt).");
        }
        catch (JsonException)
        {
            return (false, "Antwort des Device-Service nicht lesbar.");
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>Startet den periodischen Check-in (erster Takt nach 10 s, danach im vom Server vorgegebenen Intervall, mindestens 60 s).</summary>
    public void Start()
    {
        if (_loop) return;
        _loop = true;
        Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            while (_loop)
            {
                try { await CheckInAsync().ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { /* ein fehlgeschlagener Takt beendet die Schleife nicht */ }
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(60, State.IntervalSeconds))).ConfigureAwait(false);
            }
        });
    }

    public void Dispose() { _loop = false; }
}
