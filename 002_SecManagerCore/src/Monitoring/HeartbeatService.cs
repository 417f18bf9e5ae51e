/*
 * Posts a JSON status snapshot to a configured endpoint on a timer, so that a monitoring server
 * can notice when the posts stop. Start replaces any running timer and schedules one only when
 * heartbeats are enabled and the premium check passes. SendAsync records LastSuccess and
 * LastError, and the _failing flag makes the event log note only the switch into failure and back,
 * not every failed attempt.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using SecManager.Core.Events;
using SecManager.Core.Siem;

namespace SecManager.Core.Monitoring;

/// <summary>
/// Periodische "lebst du noch?"-Meldung an einen Monitoring-Endpunkt.
/// Anders als das SIEM-Forwarding geht es hier um *Ausbleiben* der Meldung:
/// ein Rechner, an dem ueblicherweise Heartbeats ankommen, kommt ploetzlich
/// nicht mehr. Schlaegt der Versand fehl, wird das trotzdem im lokalen Protokoll
/// vermerkt — wer offline ist, kann die Meldung nicht selbst hinmailen.
/// </summary>
public sealed class HeartbeatService : IDisposable
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    readonly AppSettings _settings;
    readonly EventLog _log;
    readonly Func<object> _state;      // aktuelle Statusdaten zusammenbauen
    readonly Func<bool> _isPremium;
    Timer? _timer;
    /// <summary>
    /// True from the first failed send until the next successful one.
    /// </summary>
    bool _failing;

    public DateTime? LastSuccess { get; private set; }
    public string? LastError { get; private set; }

    public HeartbeatService(AppSettings settings, EventLog log, Func<object> state, Func<bool> isPremium)
    {
        _settings = settings; _log = log; _state = state; _isPremium = isPremium;
    }

    public void Start()
    {
        Stop();
        if (!_settings.HeartbeatEnabled || !_isPremium()) return;

        // The first send comes after 30 s, then every HeartbeatMinutes minutes with a floor of 1,
        // so 0 gives a 1-minute period. The task is discarded because SendAsync catches its own
        // errors.
        _timer = new Timer(_ => _ = SendAsync(), null,
                           TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(Math.Max(1, _settings.HeartbeatMinutes)));
    }

    public void Stop() { _timer?.Dispose(); _timer = null; }
    public void Dispose() => Stop();

    public async Task<(bool Ok, string? Error)> SendAsync()
    {
        // Returns before touching LastError or _failing, so a missing URL never reaches the log.
        if (string.IsNullOrWhiteSpace(_settings.HeartbeatUrl))
            return (false, "Kein Endpunkt konfiguriert.");

        try
        {
            var payload = _state();
            var req = new HttpRequestMessage(HttpMethod.Post, _settings.HeartbeatUrl)
            {
                Content = new StringContent(JsonSerializer.Serialize(payload, SiemJson.Options),
                                            Encoding.UTF8, "application/json"),
            };
            // The token becomes the whole header value without validation, so any scheme prefix
            // must be part of the setting.
            if (!string.IsNullOrWhiteSpace(_settings.HeartbeatToken))
                req.Headers.TryAddWithoutValidation("Authorization", _settings.HeartbeatToken);

            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
                return Fail($"HTTP {(int)resp.StatusCode}");

            LastSuccess = DateTime.Now;
            LastError = null;
            if (_failing)
            {
                _failing = false;
                _log.Write(EventLevel.Info, "Heartbeat", "Monitoring-Server wieder erreichbar.");
            }
            return (true, null);
        }
        catch (Exception ex)
        {
            // Also covers the 15 s client timeout, which throws instead of returning a response.
            return Fail(ex.Message);
        }
    }

    (bool, string?) Fail(string msg)
    {
        LastError = msg;
        // Only the first failure in a row is logged; later ones just update LastError.
        if (!_failing)
        {
            _failing = true;
            _log.Write(EventLevel.Warning, "Heartbeat", "Heartbeat an Monitoring-Server fehlgeschlagen.", msg);
        }
        return (false, msg);
    }
}
