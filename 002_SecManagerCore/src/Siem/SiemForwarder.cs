using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SecManager.Core.Events;

namespace SecManager.Core.Siem;

/// <summary>Leitet Sicherheitsmeldungen über Syslog, Splunk HEC oder Webhook weiter. Nur lesend.
///  • Asynchron: SIEM geht vom UI-Kontext — der Sinn ist, es nicht zu spüren.
///  • Server aus: Letzte 5000 in einer Datei halten und nachschicken, wenn er wiederkommt.</summary>
public sealed partial class SiemForwarder : IDisposable
{
    private const int MaxQueue = 5000; // Obergrenze, damit der Puffer bei Langausfall nicht wächst
    private readonly string _host = Environment.MachineName;
    private readonly AppSettings _settings;
    private readonly EventLog _log;
    private readonly string _queuePath;
    private readonly Func<bool> _isPremium;                   // Lizenz-Status kommt zur *Zeit des Sendens* (nicht Start).
    private readonly string _version;

    private readonly Queue<SecurityEvent> _queue = new();
    private readonly object _lock = new();
    private readonly SemaphoreSlim _signal = new(0);
    private CancellationTokenSource? _cts;
    private int _backoffSeconds = IdleSeconds;
    private bool _outageReported;                        // nur die erste Meldung im Ausfall — keine Meldungsflut

    /// <summary>Zähler für die Oberfläche: erfolgreich gesendet.</summary>
    public int Sent { get; private set; }
    /// <summary>Letzter Fehler (Server down/unerreichbar).</summary>
    public string? LastError { get; private set; }
    /// <summary>Letzter erfolgreicher Versand beim Collector (lokale Zeit), null = noch keiner.</summary>
    public DateTime? LastSuccess { get; private set; }
    /// <summary>Anzahl gepufferter Ereignisse (Warteschlange), wartend auf Wiederholung.</summary>
    public int Pending { get { lock (_lock) return _queue.Count; } }

    public SiemForwarder(AppSettings settings, EventLog log, string dataDir, Func<bool> isPremium, string version)
    {
        _settings = settings; _log = log; _isPremium = isPremium; _version = version;
        _queuePath = Path.Combine(dataDir, "siem-queue.jsonl");
    }

    /// <summary>SIEM-Forwarding wirklich aktiv? Einschalten ist Premium — der Free-Tier bekommt kein
    /// Exfiltrations-Kanal. Die iX-Compliance-Zeile (dort bewusst NICHT ans Abo gebunden) liest <see cref="Siem.SiemSettings.Enabled"/>.</summary>
    public bool Active => _settings.Siem.Enabled && _isPremium();

    public void Start()
    {
        // A second Start while running returns here, so OnEvent is never subscribed twice.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        LoadQueue(); // Ereignisse vom letzten Lauf, falls beim Server ausgefallen
        _log.Raised += OnEvent;
        var ct = _cts.Token;
        _ = Task.Run(() => WorkerAsync(ct), ct);
        // _signal mit einem gefüllten Puffer startet, falls seit dem letzten Lauf Ereignisse beim Shutdown angekommen sind.
        // Vor alles: sonst wären sie bis zur ersten Zustandsänderung unsichtbar geblieben.
        if (Pending > 0) _signal.Release();
    }

    public void Stop()
    {
        // The handler is removed first, so no new events are enqueued while the queue is written
        // to disk below.
        _log.Raised -= OnEvent;
        _cts?.Cancel(); _cts?.Dispose(); _cts = null;
        PersistQueue(); // noch nicht zugestellte Ereignisse überleben den Dienstneustart
    }

    public void Dispose() => Stop();

    private static int Rank(string level) => level switch { "Critical" => 3, "Alert" => 2, "Warning" => 1, _ => 0 };

    private void OnEvent(SecurityEvent e)
    {
        // Events whose Source is "SIEM" are dropped here, so the test message (built with that
        // Source) and the forwarder's own messages are never queued and forwarded again.
        if (!Active || e.Source == "SIEM") return;        // am Gate melden, bevor etwas in den Puffer fällt
        // Unknown level strings rank 0 like Info. With MinLevel "Warning", Info (0 < 1) is
        // skipped, while Warning, Alert and Critical pass. An unrecognised MinLevel lets everything
        // through.
        if (Rank(e.Level.ToString()) < Rank(_settings.Siem.MinLevel)) return;   // das SIEM filtert, nicht der Log
        lock (_lock)
        {
            _queue.Enqueue(e);
            while (_queue.Count > MaxQueue) _queue.Dequeue(); // ältestes weg wenn voll — keine Speicherexplosion
        }
        _signal.Release(); // den schlafenden Warteworker wecken — ohne das dauert jedes Syslog-Ereignis bis zu 15 s
    }

    /// <summary>Sendet das Ereignis einmalig (mit dem aktuell gewählten Weg) und meldet Erreichbarkeit bzw. Fehler
    /// zurück — für „Testmeldung senden" in der Weboberfläche (sehen, ob die eingetragene Zieladresse überhaupt erreicht wird).</summary>
    public async Task<(bool Ok, string Message)> SendTestAsync()
    {
        var probe = new SecurityEvent(DateTime.Now, SecManager.Core.Events.EventLevel.Info, "SIEM",
            "Testmeldung vom NEMESIS Shield", "Verbindungstest");
        // No token is passed, so the static HttpClient's 15 s timeout is what bounds the HTTP
        // modes. It surfaces as TaskCanceledException.
        try { await SendAsync(probe, CancellationToken.None); return (true, "Testmeldung gesendet."); }
        catch (Exception ex) when (
            ex is IOException or SocketException or HttpRequestException or TaskCanceledException or AuthenticationException
            or InvalidOperationException or ArgumentException or UriFormatException)
        { return (false, ex.Message); }
    }

    private async Task SendAsync(SecurityEvent e, CancellationToken ct)
    {
        var siem = _settings.Siem;
        switch (siem.Mode)
        {
            // Mode is compared against these exact strings. Any other value falls through to the
            // default branch and throws.
            case "Syslog (UDP)" or "Syslog (TCP)" or "Syslog (TLS)":
            {
                var line = siem.Format == "RFC5424" ? SiemFormatter.ToSyslog5424(e, _host, _version) : SiemFormatter.ToCefSyslog(e, _host, _version);
                var data = Encoding.UTF8.GetBytes(line);
                if (string.IsNullOrWhiteSpace(siem.Host)) throw new InvalidOperationException("Kein SIEM-Host eingetragen.");
                if (siem.Mode == "Syslog (UDP)")
                {
                    using var udp = new UdpClient();
                    if (data.Length > 8000) data = data[..8000];              // sonst wirft der Versand in die gemeinsame Wiederholung — macht die Warteschlange blockierend
                    await udp.SendAsync(data, siem.Host, siem.Port, ct);
                }
                else
                {
                    using var tcp = new TcpClient();
                    await tcp.ConnectAsync(siem.Host, siem.Port, ct);
                    Stream stream = tcp.GetStream();                          // TLS verifiziert standardmäßig das Zertifikat — selbstsignierte Zertifikate werden abgelehnt
                    if (siem.Mode == "Syslog (TLS)")
                    {
                        var ssl = new SslStream(stream);
                        await ssl.AuthenticateAsClientAsync(siem.Host);
                        stream = ssl;
                    }
                    // The newline ends each message on the TCP stream so the collector can split
                    // them. A UDP datagram already bounds one message.
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), ct);
                    await stream.FlushAsync(ct);
                }
                break;
            }
            case "Splunk HEC" or "Webhook (JSON)":
            {
                // Only absolute http or https URIs pass. Relative paths and other schemes such as
                // ftp or file are rejected before any request is built.
                var uriOk = Uri.TryCreate(siem.Url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";
                if (!uriOk) throw new InvalidOperationException("Ungültige URL (http:// oder https://).");
                using var req = new HttpRequestMessage(HttpMethod.Post, uri);
                bool hec = siem.Mode == "Splunk HEC";
                req.Content = new StringContent(hec ? SiemFormatter.ToHec(e, _host, _version) : SiemFormatter.ToJson(e, _host, _version), Encoding.UTF8, "application/json");
                // HEC expects the "Splunk" scheme and the webhook expects "Bearer". With an empty
                // token, no Authorization header is sent at all.
                if (!string.IsNullOrEmpty(siem.Token)) req.Headers.Authorization = new(hec ? "Splunk" : "Bearer", siem.Token);
                using var resp = await Http.SendAsync(req, ct);
                // A non-2xx reply throws HttpRequestException, which the test send reports as a
                // failure.
                resp.EnsureSuccessStatusCode();
                break;
            }
            default: throw new InvalidOperationException("Unbekannter Übertragungsweg.");
        }
    }

    private void PersistQueue()
    {
        try
        {
            lock (_lock)
            {
                // Deleting the file once the queue is empty keeps the next Start from loading
                // events that were already delivered.
                if (_queue.Count == 0) { if (File.Exists(_queuePath)) File.Delete(_queuePath); return; }  // leere Puffer, keine Ruine
                Directory.CreateDirectory(Path.GetDirectoryName(_queuePath)!);
                // One JSON object per line, matching the .jsonl file that LoadQueue reads at
                // start.
                File.WriteAllLines(_queuePath, _queue.Select(e => JsonSerializer.Serialize(e, QueueJson)));
            }
        }
        catch (IOException) { }
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    // Enum als Text — der reguläre Optionen-Serializer serialisiert Enums grundsätzlich als Zahl.
    private static readonly JsonSerializerOptions QueueJson = new() { Converters = { new JsonStringEnumConverter() } };
}
