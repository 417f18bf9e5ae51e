using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SecManager.Core.Events;

/// <summary>How serious an event is, least first: filters compare with &gt;= and the worst
/// unread one is the Max. Stored by name.</summary>
public enum EventLevel { Info, Warning, Alert, Critical }

/// <summary>One recorded event. Already the SIEM unit of the suite — see docs/siem-contract.md.</summary>
public sealed record SecurityEvent(
    DateTime   Time,
    EventLevel Level,
    string     Source,
    string     Message,
    string?    Detail = null,
    string?    Id     = null)
{
    /// <summary>Stable identity for dedup. Old lines predate ids, so we fall back to a hash of the
    /// event's own fields.</summary>
    [JsonIgnore]
    public string EventId => Id ?? Legacy(this);

    /// <summary>
    /// Identical time, level, source, message and detail give the identical id, so exact duplicates
    /// collapse. A null Detail formats as empty. Twelve hex characters are the first 6 bytes of the
    /// hash.
    /// </summary>
    private static string Legacy(SecurityEvent e)
    {
        var raw = System.Text.Encoding.UTF8.GetBytes($"{e.Time:O}|{e.Level}|{e.Source}|{e.Message}|{e.Detail}");
        return "L-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(raw))[..12];
    }
}

/// <summary>Fanning-out point for events. Other modules (Process Guard, Reversing) can record
/// here without each growing their own SIEM hook — export happens once, in one place.</summary>
public sealed class EventLog
{
    /// <summary>
    /// Enums are stored as names, and the same options are used to read and write, so LoadRecent
    /// can parse what Write produces.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;
    public string Path => _path;

    public EventLog(string path)
    {
        _path = path;
        LoadRecent();   // else Credo loses its whole history every time it restarts
    }

    /// <summary>
    /// All lines are streamed to find the last 200. A malformed line ends the load, but events
    /// already added are kept. A literal "null" line is skipped. Nothing loaded here raises Raised.
    /// </summary>
    private void LoadRecent()
    {
        try
        {
            if (!File.Exists(_path)) return;
            foreach (var line in File.ReadLines(_path).TakeLast(200))
                if (JsonSerializer.Deserialize<SecurityEvent>(line, Json) is { } e) _recent.Add(e);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }
    /// <summary>Surface for a simple listener — the UI tray, and later a syslog sink.</summary>
    public event Action<SecurityEvent>? Raised;
    private readonly object _lock = new();

    /// <summary>
    /// The last few hundred events, in memory. The file on disk is the durable record, but the UI
    /// must not parse a potentially large file on the UI thread every few seconds just to redraw.
    /// </summary>
    private readonly List<SecurityEvent> _recent = [];

    public SecurityEvent Write(EventLevel level, string source, string message, string? detail = null, string? id = null)
    {
        // Six random bytes give "E-" plus 12 hex characters, the same length as a legacy "L-" id.
        id ??= "E-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6));
        // The time is stored as local time; the exporters convert it to UTC.
        var e = new SecurityEvent(DateTime.Now, level, source, message, detail, id);
        lock (_lock)
        {
            _recent.Add(e);
            // Up to 500 events are kept in memory, although the constructor loads at most 200.
            if (_recent.Count > 500) _recent.RemoveRange(0, _recent.Count - 500);
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
                if (File.Exists(_path) && new FileInfo(_path).Length > MaxBytes)
                    File.Move(_path, _path + ".1", overwrite: true);   // one rotation, keeps .1
                File.AppendAllText(_path, JsonSerializer.Serialize(e, Json) + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* never let logging take the host down */ }
        }
        // Raised fires outside the lock, and also when the disk write failed, so slow sinks never
        // hold up other writers.
        Raised?.Invoke(e);
        return e;
    }

    /// <summary>Bounded — see the note on the cache above. The file is the long tail.</summary>
    public IReadOnlyList<SecurityEvent> Recent(int count = 200)
    {
        // Newest events come first. A count above what is held returns everything.
        lock (_lock) return _recent.TakeLast(count).Reverse().ToList();
    }

    private const long MaxBytes = 5L * 1024 * 1024;
}
