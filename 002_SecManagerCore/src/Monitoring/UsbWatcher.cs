/*
 * Polls every three seconds for removable drives that are ready and treats any drive name absent
 * from the previous poll as a new insertion. Each new drive is handled on a thread-pool task.
 * Start seeds the drives already present so only later insertions are reported. Stop cancels
 * pending scans and clears the known set, so a poll that finishes afterwards reports nothing.
 * Handling logs the insertion (as an alert if autorun.inf sits in the root), scans the drive when
 * the autoScan callback returns true, and appends a record to a bounded history that Seen returns
 * newest first.
 */
namespace SecManager.Core.Monitoring;

using SecManager.Core.Engine;
using SecManager.Core.Events;

/// <summary>Ein gesehenes USB-Laufwerk (für die Anzeige im Dashboard).</summary>
public sealed record UsbSeen(DateTime Time, string Drive, string Label, string Format, long Bytes, string Result);

/// <summary>
/// Erkennt einmontierte USB-Laufwerke (Polling) und ermittelt die Bauinformation.
/// Optional nach dem Einstecken prüfen — ein bereits vorhandener Inhalt wird nicht
/// automatisch gelöscht, die Gerätehoheit bleibt beim Nutzer.
/// </summary>
public sealed class UsbWatcher : IDisposable
{
    private readonly Func<bool> _autoScan;
    private readonly ScanEngine _engine;
    private readonly EventLog _log;
    /// <summary>
    /// Drive root names present at the last poll; a removed drive is dropped, so reinserting it
    /// counts as new. It is also the lock that guards `_cts`.
    /// </summary>
    private readonly HashSet<string> _known = [];
    /// <summary>
    /// Kept oldest first and capped at 100 entries; the list itself serves as its lock.
    /// </summary>
    private readonly List<UsbSeen> _seen = [];
    private Timer? _timer;
    private CancellationTokenSource? _cts;

    public UsbWatcher(Func<bool> autoScan, ScanEngine engine, EventLog log)
    {
        _autoScan = autoScan;
        _engine = engine;
        _log = log;
    }

    /// <summary>Zuletzt gesehene Laufwerke (neueste zuerst).</summary>
    public IReadOnlyList<UsbSeen> Seen
    {
        // Returns a reversed copy, so callers can enumerate it while Handle keeps appending.
        get { lock (_seen) return [.. _seen.AsEnumerable().Reverse()]; }
    }

    public void Start()
    {
        if (_timer != null) return;
        lock (_known)
        {
            _cts = new CancellationTokenSource();
            foreach (var d in Removable()) _known.Add(d.Name);   // Bestand nicht melden
        }
        // The first poll runs after 3 s and then every 3 s; callbacks run on pool threads and can
        // overlap if one poll is slow.
        _timer = new Timer(_ => Poll(), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
    }

    public void Stop()
    {
        _timer?.Dispose(); _timer = null;
        // Polls run on timer threads and may overlap or outlast Stop, so `_known` and `_cts` are
        // only touched under the lock.
        lock (_known)
        {
            _cts?.Cancel(); _cts?.Dispose(); _cts = null;
            _known.Clear();
        }
    }

    public void Dispose() => Stop();

    private static List<DriveInfo> Removable()
    {
        try
        {
            // A drive that is not yet ready is skipped here and shows up as new on a later poll
            // once it becomes ready.
            return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady).ToList();
        }
        catch (IOException) { return []; }
    }

    private void Poll()
    {
        var current = Removable();
        // The drive enumeration is done before taking the lock, so slow drive queries do not block
        // Stop.
        HashSet<string> names = [.. current.Select(d => d.Name)];
        lock (_known)
        {
            // A poll that ends after Stop reports nothing.
            if (_cts is null) return;
            // For example, if known is {E:\, F:\} and current is {F:\, G:\}, then E:\ is removed
            // and G:\ is added and handled.
            _known.RemoveWhere(n => !names.Contains(n));
            // HashSet.Add returns true only for unseen names, so the filter both detects and
            // records new drives; the lazy Where runs inside the lock.
            foreach (var drive in current.Where(d => _known.Add(d.Name)))
            {
                var ct = _cts.Token;
                // The token is read under the lock so Stop's Cancel reaches it; passing it to
                // Task.Run also skips tasks not yet started.
                _ = Task.Run(() => Handle(drive, ct), ct);
            }
        }
    }

    private void Handle(DriveInfo d, CancellationToken ct)
    {
        string label = "", fmt = "";
        long bytes = 0;
        // All three reads share one try, so if an earlier read throws, the later values keep their
        // defaults of empty and zero.
        try { label = d.VolumeLabel; fmt = d.DriveFormat; bytes = d.TotalSize; }
        catch (IOException) { /* Laufwerk noch nicht lesbar */ }
        bool autorun = false;
        try { autorun = File.Exists(Path.Combine(d.Name, "autorun.inf")); }
        catch (IOException) { }

        // For example, an empty label on E:\ with NTFS and 32,000,000,000 bytes gives
        // "USB-Laufwerk (E:, NTFS, 32.0 GB)", with the decimal separator following the current
        // culture.
        string where = $"{(string.IsNullOrEmpty(label) ? "USB-Laufwerk" : label)} ({d.Name.TrimEnd('\\')}, {fmt}, {bytes / 1e9:0.0} GB)";
        _log.Write(autorun ? EventLevel.Alert : EventLevel.Info, "USB", "USB-Laufwerk angeschlossen: " + where,
                   autorun ? "Enthält autorun.inf" : null);

        string result = "nicht geprüft";
        // The callback is read at each insertion, so a changed setting applies to the next drive.
        if (_autoScan())
        {
            try
            {
                var r = _engine.Scan([d.Name], null, ct);
                foreach (var f in r.Findings)
                    _log.Write(f.Verdict == Verdict.Malicious ? EventLevel.Critical : EventLevel.Alert,
                               "USB", (f.Verdict == Verdict.Malicious ? "Schadsoftware auf USB: " : "Verdächtige Datei auf USB: ") + f.Path, f.Summary);
                // Findings take precedence; without findings, "sauber" is used only when the
                // engine reports a complete scan.
                result = r.Findings.Count > 0 ? $"{r.Findings.Count} Fund(e)" : r.Complete ? "sauber" : "unvollständig";
                _log.Write(EventLevel.Info, "USB", $"USB-Laufwerk geprüft ({r.FilesScanned} Dateien): {result}");
            }
            catch (OperationCanceledException) { return; /* App beendet */ }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { result = "Fehler: " + ex.Message; }
        }
        lock (_seen)
        {
            _seen.Add(new UsbSeen(DateTime.Now, d.Name, label, fmt, bytes, result));
            // Drops the oldest entry so the history keeps the latest 100 drives.
            if (_seen.Count > 100) _seen.RemoveAt(0);
        }
    }
}
