using SecManager.Core.Events;

namespace SecManager.Core.Monitoring;

/// <summary>
/// Zwei Erkennungen auf den Ordner-Ereignissen:
///
/// 1. SCHNELL: viele veraenderte Dateien sehr kurz hintereinander (Schwelle in
///    10 s) — die Signatur von Verschluesselungs-Angriffen.
///
/// 2. LANGSAM: dieselben Muster, aber ueber Minuten gestreckt, damit eine
///    einzelne "viele Dateien schnell"-Regel sie nicht trifft:
///    - Endungen werden an viele Dateien angehaengt (.locked, .encrypted …),
///    - Dateien werden rundum umbenannt (invoice.docx -> invoice.docx.lck),
///    - viele verschiedene Dateien werden binnen weniger Minuten geaendert.
/// </summary>
public sealed class RansomwareDetector : IDisposable
{
    /// <summary>
    /// A burst alert needs at least this many distinct paths changed or renamed within the last
    /// Window. Created events never count toward it.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(10);
    public const int Threshold = 40;
    public static readonly TimeSpan SlowWindow = TimeSpan.FromMinutes(5);
    public const int SlowAppendedThreshold = 10;
    public const int SlowSameExtThreshold = 15;
    public const int SlowChangedThreshold = 200;

    /// <summary>
    /// Matched as substrings of the lower-cased full path with '/' read as '\', so each entry needs
    /// its backslashes. For example, "\bin\" matches "c:\proj\bin\x.dll" and "/home/a/bin/x" but
    /// not "c:\cabinet\x".
    /// </summary>
    static readonly string[] NoiseFolders =
    [
        @"\obj\", @"\bin\", @"\.git\", @"\.vs\", @"\node_modules\", @"\__pycache__\",
        @"\appdata\", @"\$recycle.bin\", @"\.cache\",
    ];
    static readonly string[] NoiseExtensions = [".tmp", ".part", ".crdownload", ".lock", ".swp"];

    readonly EventLog _log;
    readonly List<FileSystemWatcher> _watchers = new();
    readonly Queue<(DateTime When, string Path)> _changes = new();
    readonly Dictionary<string, DateTime> _created = new();   // pfad -> erzeugt (Tippfehl-Filter)

    // Nachweis der beiden neuen Muster
    readonly Queue<(DateTime When, string Ext)> _newExt = new();
    readonly Queue<(DateTime When, string Path, string? Ext, bool Appended)> _slow = new();

    DateTime _lastSlowAlert = DateTime.MinValue;
    DateTime _lastAlert = DateTime.MinValue;
    readonly object _lock = new();

    public RansomwareDetector(EventLog log) => _log = log;

    public void Start(IEnumerable<string> folders)
    {
        // Stopping first means a repeated Start replaces the old watchers instead of adding a
        // second set.
        Stop();
        // Folders that don't exist are dropped, and so are case-insensitive duplicates. A folder
        // whose watcher fails to start is skipped silently and doesn't stop the others.
        foreach (var folder in folders.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            FileSystemWatcher? w = null;
            try
            {
                w = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = true,
                    InternalBufferSize = 65536,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                w.Created += (_, e) => Record(e.FullPath, DateTime.Now, FileChange.Created);
                w.Changed += (_, e) => Record(e.FullPath, DateTime.Now, FileChange.Changed);
                w.Deleted += (_, e) => Record(e.FullPath, DateTime.Now, FileChange.Deleted);
                // The old extension and old path are passed along so Record can tell whether a
                // rename added a new ending.
                w.Renamed += (_, e) => Record(e.FullPath, DateTime.Now, FileChange.Renamed,
                                              Path.GetExtension(e.OldFullPath), e.OldFullPath);
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                w?.Dispose();
            }
        }
        if (_watchers.Count > 0)
            _log.Write(EventLevel.Info, "Ransomware", $"Ransomware-Erkennung aktiv für {_watchers.Count} Ordner.");
    }

    public void Stop()
    {
        foreach (var w in _watchers) w.Dispose();
        _watchers.Clear();
    }

    public void Dispose() => Stop();

    /// <summary>Eigene Entwicklungs-, Paket- und Temp-Ordner feuern legitim viele
    /// Aenderungen und wuerden sonst Fehlalarme ausloesen.</summary>
    public static bool IsNoise(string path)
    {
        var p = path.ToLowerInvariant();
        return NoiseFolders.Any(p.Replace('/', '\\').Contains)
            || NoiseExtensions.Contains(Path.GetExtension(p))
            || Path.GetFileName(p).StartsWith("~$");
    }

    public enum FileChange { Created, Changed, Deleted, Renamed }

    /// <summary>
    /// The timestamp is a parameter, so callers can pass their own times. All windows and cooldowns
    /// are measured against it, not against the clock.
    /// </summary>
    public void Record(string path, DateTime now, FileChange kind, string? oldExt = null, string? oldPath = null)
    {
        if (IsNoise(path)) return;

        lock (_lock)
        {
            // Neu angelegte Dateien zaehlt der Detektor nicht als "veraendert":
            // Fotoserie importieren ist kein Angriff.
            if (kind == FileChange.Created)
            {
                _created[path] = now;
                return;
            }
            // Eine frisch angelegte Datei unmittelbar danach gespeichert (Tippen,
            // Autosave) zaehlt ebenfalls nicht.
            if (kind == FileChange.Changed && _created.TryGetValue(path, out var c) && now - c < TimeSpan.FromSeconds(15))
                return;
            // Entries are never removed one by one, so the whole map is emptied above 5000. After
            // that, a save right after creation counts as a change again.
            if (_created.Count > 5000) _created.Clear();

            _changes.Enqueue((now, path));
            while (_changes.Count > 0 && now - _changes.Peek().When > Window) _changes.Dequeue();

            string? appended = null;
            bool appendsToOldName = false;
            // Only renames whose new extension differs from the old one count. For example,
            // invoice.docx -> invoice.docx.lck gives appended ".lck" and appendsToOldName true.
            // report.docx -> report.pdf gives ".pdf" with appendsToOldName false.
            if (kind == FileChange.Renamed && Path.GetExtension(path) is { Length: > 0 } ext
                && !string.Equals(ext, oldExt, StringComparison.OrdinalIgnoreCase))
            {
                appended = ext;
                _newExt.Enqueue((now, ext));
                appendsToOldName = oldPath != null
                              && path.StartsWith(oldPath + ".", StringComparison.OrdinalIgnoreCase);
            }
            while (_newExt.Count > 0 && now - _newExt.Peek().When > Window) _newExt.Dequeue();

            // Clearing everything above 20000 entries caps memory, but it also throws away the
            // slow window's history.
            if (_slow.Count > 20000) _slow.Clear();
            _slow.Enqueue((now, path, appended, appendsToOldName));
            while (_slow.Count > 0 && now - _slow.Peek().When > SlowWindow) _slow.Dequeue();

            int distinct = _changes.Select(x => x.Path).Distinct().Count();
            // Counts renames to the same new extension in the last 10 s. The limit of 20 is
            // separate from Threshold.
            int maxSameExt = _newExt.Count == 0 ? 0 : _newExt.GroupBy(x => x.Ext, StringComparer.OrdinalIgnoreCase)
                                                       .Max(g => g.Count());

            if ((distinct >= Threshold || maxSameExt >= 20) && now - _lastAlert > TimeSpan.FromMinutes(5))
            {
                _lastAlert = now;
                _log.Write(EventLevel.Critical, "Ransomware",
                    "Möglicher Verschlüsselungs-Angriff: viele Dateien in kurzer Zeit geändert.",
                    $"{distinct} Dateien in {Window.TotalSeconds:0} s"
                    + (maxSameExt >= 20 ? $", {maxSameExt}× neue Endung" : "")
                    + $", zuletzt: {path}");
                // Emptying the queues stops the same burst from raising a slow alert straight
                // afterwards.
                _changes.Clear(); _newExt.Clear(); _slow.Clear();
                return;
            }

            // Verschleppte Verschluesselung: ueber Minuten statt Sekunden.
            // Cooldown gegen Mehrfach-Alarme bei laengeren Aktionen.
            if (now - _lastSlowAlert <= TimeSpan.FromMinutes(10) || now - _lastAlert <= TimeSpan.FromMinutes(5))
                return;

            int appendedCount = _slow.Where(x => x.Appended).Select(x => x.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Only renames that added a new extension carry Ext. This counts distinct paths per
            // new extension and takes the largest group, or 0 if there are none.
            int sameSlowExt = _slow.Where(x => x.Ext != null)
                                   .GroupBy(x => x.Ext!, StringComparer.OrdinalIgnoreCase)
                                   .Select(g => g.Select(x => x.Path).Distinct().Count())
                                   .DefaultIfEmpty(0).Max();
            int changed = _slow.Select(x => x.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count();

            // Neue Endungen, die noch alle im schnellen Fenster liegen, sind ein Schub: den
            // beurteilt die Regel oben. Langsam heisst ueber das Fenster hinaus gestreckt.
            bool stretched = _slow.Any(x => x.Ext != null && now - x.When > Window);

            if ((stretched && (appendedCount >= SlowAppendedThreshold || sameSlowExt >= SlowSameExtThreshold)) || changed >= SlowChangedThreshold)
            {
                _lastSlowAlert = now;
                _log.Write(EventLevel.Warning, "Ransomware",
                    "Verdacht auf langsame Verschlüsselung: Dateien werden nach und nach umbenannt oder geändert.",
                    $"{changed} Dateien in {SlowWindow.TotalMinutes:0} Min."
                    + (appendedCount > 0 ? $", {appendedCount}× Endung angehängt" : "")
                    + (sameSlowExt > 0 ? $", {sameSlowExt}× gleiche neue Endung" : "")
                    + $", zuletzt: {path}");
            }
        }
    }
}
