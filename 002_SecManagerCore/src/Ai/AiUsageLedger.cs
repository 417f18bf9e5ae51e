/*
 * Counts tokens and calls for the current calendar month and keeps a one-hour sliding window of
 * call timestamps for rate limiting. Every counter read or update first calls Roll under the
 * shared lock, so a month change zeroes the totals before they are used. Record saves the monthly
 * totals as JSON when a path is given, and the constructor reloads them only when the saved month
 * matches the current one. The hourly window lives only in memory and Roll never clears it.
 */
using System.IO;
using System.Text.Json;

namespace SecManager.Core.Ai;

/// <summary>Monatlicher Token-/Kosten-Zähler + Rate-Limit-Stunden-Zähler. Strukturell
///  monatlich <b>unverzinsbar</b>: Kosten des Monats gehen mit dem Monat verloren
///  (kein Übertrag).</summary>
public sealed class AiUsageLedger
{
    private readonly string? _path;
    private readonly Func<DateTime> _now;
    private readonly object _lock = new();
    private string _month;
    private long _in, _out;
    private int _calls;
    private readonly Queue<DateTime> _recent = new();

    /// <summary>path = null: voll im Speicher (für Tests).</summary>
    public AiUsageLedger(string? path = null, Func<DateTime>? now = null)
    {
        _path = path; _now = now ?? (() => DateTime.UtcNow);
        _month = _now().ToString("yyyy-MM");
        try
        {
            if (path != null && File.Exists(path))
            {
                var s = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path));
                // A file from an earlier month, an unreadable file or bad JSON leaves all counters
                // at zero.
                if (s != null && s.Month == _month) { _in = s.InputTokens; _out = s.OutputTokens; _calls = s.Calls; }
            }
        }
        catch (Exception e) when (e is IOException or JsonException) { }
    }

    public long InputTokens { get { lock (_lock) { Roll(); return _in; } } }
    public long OutputTokens { get { lock (_lock) { Roll(); return _out; } } }
    public int Calls { get { lock (_lock) { Roll(); return _calls; } } }

    public decimal CostEur(AiSettings s)
    {
        // Prices are per million tokens: 2,000,000 input at 3 plus 500,000 output at 15 gives
        // (6,000,000 + 7,500,000) / 1,000,000 = 13.5.
        lock (_lock) { Roll(); return (_in * s.InputPricePerMTokEur + _out * s.OutputPricePerMTokEur) / 1_000_000m; }
    }

    /// <summary>Sliding-Window 1 h: true = noch ein Aufruf zulässig (und eingetragen).</summary>
    public bool TryReserve(int maxPerHour)
    {
        lock (_lock)
        {
            var now = _now();
            while (_recent.Count > 0 && now - _recent.Peek() > TimeSpan.FromHours(1)) _recent.Dequeue();
            // A refused call is not enqueued, and a maxPerHour of zero refuses every call.
            if (_recent.Count >= maxPerHour) return false;
            _recent.Enqueue(now);
            return true;
        }
    }

    public void Record(int input, int output)
    {
        lock (_lock)
        {
            Roll();
            // The counters change in memory even when no path is set or the write below fails.
            _in += input; _out += output; _calls++;
            try
            {
                if (_path == null) return;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(new Stored(_month, _in, _out, _calls)));
            }
            catch (IOException) { }
        }
    }

    private void Roll()
    {
        var m = _now().ToString("yyyy-MM");
        if (m != _month) { _month = m; _in = _out = 0; _calls = 0; } // monatlicher Neustart: keine Verzinsung
    }

    private sealed record Stored(string Month, long InputTokens, long OutputTokens, int Calls);
}
