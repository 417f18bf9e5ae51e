/*
 * Keeps user-facing notifications together with per-key last-sent times and a single read mark,
 * and rewrites them all to a JSON file after every change. Notify filters by category setting,
 * throttles per key using minInterval, appends to a list capped at 200 and raises Posted with a
 * flag for whether a popup should show. Attach feeds non-info EventLog events into Notify with a
 * key built from source and message and a ten-minute throttle. Unread counts and the worst unread
 * level come from comparing item times against the read mark, not from per-item flags. All state
 * is guarded by `_lock`; Posted is raised after the lock is released.
 */
namespace SecManager.Core.Notifications;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SecManager.Core.Events;

/// <summary>
/// In-App-Nutzerbenachrichtigungen mit Stummschaltung und Drosselung. Eigener,
/// kleiner Zustand — bewusst nicht auf dem SIEM: Nutzer können ihren eigenen
/// Benachrichtigungsverlauf bereinigen; Verschleierungs-Schlüssel und
/// Bereinigungen gehören nicht dorthin.
/// </summary>
public sealed class NotificationService
{
    private readonly AppSettings _settings;
    private readonly Func<bool> _doNotDisturb;
    private readonly string _statePath;
    private DateTime _readUpTo;
    private readonly object _lock = new();
    /// <summary>
    /// Maps each key to the time of its last accepted notification or Touch; this drives throttling
    /// and LastSent.
    /// </summary>
    private Dictionary<string, DateTime> _last = [];
    private List<UserNotification> _items = [];
    /// <summary>
    /// Enums are written as names, so the file stays readable and does not depend on the numeric
    /// enum values.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public NotificationService(AppSettings settings, string statePath, Func<bool>? doNotDisturb = null)
    {
        _settings = settings;
        _statePath = statePath;
        // Without a callback, do-not-disturb is never active.
        _doNotDisturb = doNotDisturb ?? (() => false);
        // A missing, unreadable or corrupt file leaves the state empty; the next Save overwrites
        // the file with the in-memory state.
        try
        {
            if (File.Exists(statePath))
            {
                var s = JsonSerializer.Deserialize<State>(File.ReadAllText(statePath), Json);
                if (s != null)
                {
                    // Properties missing from the JSON deserialize as null and are replaced with
                    // empty collections.
                    _last = s.Last ?? [];
                    _items = s.Items ?? [];
                    _readUpTo = s.ReadUpTo;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
    }

    /// <summary>Wird bei jeder nicht gedrosselten Meldung ausgelöst: (Eintrag, anzeigen).</summary>
    public event Action<UserNotification, bool>? Posted;

    /// <summary>Aktuelle Meldungen, neueste zuerst.</summary>
    public IReadOnlyList<UserNotification> Recent
    {
        // Up to 200 items are stored, but only the newest 100 are returned.
        get { lock (_lock) return [.. _items.AsEnumerable().Reverse().Take(100)]; }
    }

    /// <summary>Anzahl ungelesener Meldungen.</summary>
    public int Unread
    {
        // An item counts as unread only if its time is strictly after the mark that MarkAllRead
        // sets to now.
        get { lock (_lock) return _items.Count(i => i.Time > _readUpTo); }
    }

    /// <summary>Höchste Stufe unter den ungelesenen — für das Glocken-Symbol.</summary>
    public EventLevel? UnreadWorst
    {
        get
        {
            lock (_lock)
            {
                var unread = _items.Where(i => i.Time > _readUpTo).ToList();
                // The empty case returns null before Max, which would throw on an empty sequence;
                // Max compares the enum's numeric values.
                return unread.Count == 0 ? null : unread.Max(i => i.Level);
            }
        }
    }

    /// <summary>Zeitpunkt der letzten Meldung zu diesem Schlüssel (für Drosselung und Standort).</summary>
    public DateTime? LastSent(string key)
    {
        lock (_lock) return _last.TryGetValue(key, out var t) ? t : null;
    }

    /// <summary>Schreibt den Zeitpunkt eines Schlüssels fort — z. B. für eine periodische Erinnerung.</summary>
    public void Touch(string key, DateTime? now = null)
    {
        // Moves the throttle clock without adding an item, so a later Notify with the same key and
        // an interval stays suppressed until that interval has passed from this time.
        lock (_lock) { _last[key] = now ?? DateTime.Now; Save(); }
    }

    public void MarkAllRead()
    {
        lock (_lock) { _readUpTo = DateTime.Now; Save(); }
    }

    /// <summary>
    /// Kinds not listed here are always enabled.
    /// </summary>
    private bool Enabled(NotifyKind k) => k switch
    {
        NotifyKind.Security => _settings.Notify.Security,
        NotifyKind.Status => _settings.Notify.Status,
        NotifyKind.Report => _settings.Notify.Report,
        NotifyKind.Tip => _settings.Notify.Tips,
        NotifyKind.Promo => _settings.Notify.Promo,
        _ => true,
    };

    /// <summary>
    /// Schreibt eine Nutzerbenachrichtigung. <paramref name="minInterval"/> drosselt
    /// (gleicher Vorfall nicht öfter als in diesem Abstand). Gibt false, wenn deaktiviert oder gedrosselt.
    /// </summary>
    public bool Notify(string key, NotifyKind kind, EventLevel level, string title, string message, string? target = null, TimeSpan? minInterval = null, DateTime? now = null)
    {
        DateTime t = now ?? DateTime.Now;
        // This check runs before `_last` is updated, so a disabled kind never starts a throttle
        // window.
        if (!Enabled(kind)) return false;
        UserNotification entry;
        lock (_lock)
        {
            // For example, with prev at 10:00 and a 10-minute interval, 10:05 is rejected and
            // `_last` stays 10:00, while 10:10 is accepted because the difference is not less than
            // the interval. With no interval, only a t earlier than prev is rejected.
            if (_last.TryGetValue(key, out var prev) && t - prev < (minInterval ?? TimeSpan.Zero)) return false;
            _last[key] = t;
            entry = new UserNotification(t, kind, level, title, message, target);
            _items.Add(entry);
            // Trims the oldest items so the list never exceeds 200.
            if (_items.Count > 200) _items.RemoveRange(0, _items.Count - 200);
            Save();
        }
        // The entry is stored whether or not a popup shows; the flag is true only when popups are
        // enabled and do-not-disturb is off.
        Posted?.Invoke(entry, _settings.Notify.Popups && !_doNotDisturb());
        return true;
    }

    /// <summary>Zielseite zu einer Ereignisquelle — Klick führt dorthin.</summary>
    private static string? TargetFor(string source) => source switch
    {
        "Downloads" or "USB" or "Dateiwächter" or "Ransomware" => "Ereignisse",
        "Compliance" => "Compliance",
        "Persistenz" or "Angriffserkennung" or "Defender" => "Angriffserkennung",
        "Deception" or "Sicherung" or "Reaktion" => "Absicherung",
        "Integrität" or "Sicherheitseinstellung" => "Integrität",
        "Heartbeat" or "SIEM" => "SIEM-Anbindung",
        _ => "Ereignisse",
    };

    /// <summary>Meldet hochgestufte und kritische Ereignisse als Benachrichtigung.</summary>
    public void Attach(EventLog log)
    {
        log.Raised += e =>
        {
            // Info events never notify; Telemetrie and Defender events notify only when critical.
            if (e.Level == EventLevel.Info) return;
            if (e.Source is "Telemetrie" or "Defender" && e.Level != EventLevel.Critical) return;
            bool crit = e.Level == EventLevel.Critical;
            // The key leaves out Detail, so repeats of the same message with different details
            // within ten minutes are throttled together; Detail is cut to 120 characters plus an
            // ellipsis.
            Notify("evt|" + e.Source + "|" + e.Message, NotifyKind.Security, e.Level,
                crit ? "Kritische Sicherheitsmeldung" : "Sicherheitshinweis",
                e.Message + (string.IsNullOrEmpty(e.Detail) ? "" : " – " + (e.Detail.Length > 120 ? e.Detail[..120] + "…" : e.Detail)),
                TargetFor(e.Source), TimeSpan.FromMinutes(10));
        };
    }

    private void Save()
    {
        try
        {
            // Creates the folder first so that saving also works when it does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            // Only IOException is caught; a failed write leaves the in-memory state intact, and
            // the next Save rewrites the whole file.
            File.WriteAllText(_statePath, JsonSerializer.Serialize(new State(_last, _items, _readUpTo), Json));
        }
        catch (IOException) { }
    }

    private sealed record State(Dictionary<string, DateTime> Last, List<UserNotification> Items, DateTime ReadUpTo);
}
