using System.Text.Json;
using SecManager.Core.Events;

namespace SecManager.Core.Siem;

/// <summary>Die zweite Hälfte: der Warteworker, der die Warteschlange der Reihe nach zustellt, und die
/// Warteschlangen-Datei im Datenordner.</summary>
public sealed partial class SiemForwarder
{
    private const int IdleSeconds = 15, MaxBackoffSeconds = 300;

    /// <summary>Liest die Ereignisse, die ein früherer Lauf in siem-queue.jsonl hinterlassen hat (älteste zuerst).
    /// Hält der Speicher nach einem Stop noch die Warteschlange, ist sie dieselbe wie die Datei und bleibt.</summary>
    private void LoadQueue()
    {
        try
        {
            if (!File.Exists(_queuePath)) return;
            var lines = File.ReadAllLines(_queuePath);
            lock (_lock)
            {
                if (_queue.Count > 0) return;
                foreach (var line in lines.TakeLast(MaxQueue))
                {
                    try { if (JsonSerializer.Deserialize<SecurityEvent>(line, QueueJson) is { } e) _queue.Enqueue(e); }
                    catch (JsonException) { }   // eine kaputte Zeile kostet nur sich selbst
                }
            }
        }
        catch (IOException) { }
    }

    /// <summary>Schläft, bis ein Ereignis kommt oder die Wartezeit um ist, und stellt dann zu. Im Ausfall wächst die
    /// Wartezeit (30 s, 1 min … 5 min); ein neues Ereignis weckt ihn trotzdem zu einem Versuch.</summary>
    private async Task WorkerAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await _signal.WaitAsync(TimeSpan.FromSeconds(_backoffSeconds), ct);
                // Ein Signal, das nach Stop noch hier ankam (etwa das aus dem nächsten Start), gehört dem nächsten Worker.
                if (ct.IsCancellationRequested) { _signal.Release(); return; }
                if (Active) await DrainAsync(ct);   // Lizenz und Schalter zur Zeit des Sendens
            }
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
    }

    /// <summary>Sendet die Warteschlange der Reihe nach; ein Ereignis verlässt sie erst, wenn es zugestellt ist. Der
    /// erste Fehler beendet den Durchgang, damit die Reihenfolge bleibt.</summary>
    private async Task DrainAsync(CancellationToken ct)
    {
        while (true)
        {
            SecurityEvent e;
            lock (_lock) { if (_queue.Count == 0) break; e = _queue.Peek(); }
            try { await SendAsync(e, ct); }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                LastError = ex.Message;
                _backoffSeconds = Math.Min(_backoffSeconds * 2, MaxBackoffSeconds);
                if (!_outageReported)
                {
                    _outageReported = true;
                    _log.Write(EventLevel.Warning, "SIEM", "SIEM-Server nicht erreichbar, Ereignisse werden gepuffert.", ex.Message);
                }
                PersistQueue();   // der Puffer übersteht auch einen Absturz im Ausfall
                return;
            }
            // Der volle Puffer kann während des Sendens sein ältestes Ereignis verworfen haben.
            lock (_lock) if (_queue.Count > 0 && ReferenceEquals(_queue.Peek(), e)) _queue.Dequeue();
            Sent++;
            LastSuccess = DateTime.Now;
            LastError = null;
            _backoffSeconds = IdleSeconds;
            if (_outageReported)
            {
                _outageReported = false;
                _log.Write(EventLevel.Info, "SIEM", "SIEM-Server wieder erreichbar, gepufferte Ereignisse werden nachgesendet.");
            }
        }
        PersistQueue();   // leer: die Datei verschwindet
    }
}
