/*
 * Keeps a generational backup store under TargetRoot, with a JSON index of generations in the data
 * directory, and offers verification, restore into a fresh folder, rollback to the original
 * locations with undo, and rescue-copy export. RunAsync lets one generation run at a time through
 * a semaphore and hands the copying to Run on the thread pool. Both the timer from Start and alert
 * events from an attached EventLog call RunAsync. The in-memory index is guarded by _lock and
 * rewritten by SaveIndex after each change here. Manifest entries name in Stored the generation
 * that holds the bytes, so readers build gen-<Stored>\files\<Label>\<Rel>.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using SecManager.Core.Events;

namespace SecManager.Core.Backup;

// Geschützte Sicherung: unveränderter Inhalt wird nicht erneut gespeichert,
// aber jede Generation sieht vollständig aus, ältere bleiben unangetastet.
// SEC-Backup\gen-<id>\manifest.json hält Label, relativen Pfad, Größe,
// SHA-256 und die speichernde Generation pro Datei. Temporäre Dateien und
// desktop.ini fallen beim Aufzählen der Quellen heraus.
public sealed partial class BackupService : IDisposable
{
    /// <summary>
    /// Raised here after a pin and after each verification, synchronously on the calling thread and
    /// outside the lock.
    /// </summary>
    public event Action? Changed;
    /// <summary>
    /// Receives the metadata JSON in Publish before the sinks do; if it throws, Publish's outer
    /// catch ends that publication and the sinks are not reached.
    /// </summary>
    public Action<string>? MetadataExport { get; set; }

    /// <summary>
    /// Source name used for every event this class writes to the log.
    /// </summary>
    public const string Source = "Sicherung";
    private const long MaxFileBytes = 2147483648L; // 2 GiB je Datei

    /// <summary>
    /// A delegate rather than a copy, so changes to target, sources and intervals take effect on
    /// the next read without recreating the service.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    private readonly EventLog _events;
    private readonly string _dataDir;
    private readonly string _indexPath;
    private readonly IVssEngine? _vss;
    /// <summary>
    /// Injectable clock, UTC by default; generation ages, verification stamps and the alert
    /// throttle are all measured against it.
    /// </summary>
    private readonly Func<DateTime> _now;
    /// <summary>
    /// Used only when the configured source list is empty; see SourceFolders.
    /// </summary>
    private readonly Func<IEnumerable<string>> _defaultSources;
    /// <summary>
    /// Guards _index and _sinks; the index list is replaced and edited only while it is held.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Admits one generation at a time; RunAsync waits zero milliseconds on it, so a second caller
    /// gets null instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Timer? _timer;
    /// <summary>
    /// Generation records are replaced with `with` copies rather than changed in place, so
    /// snapshots handed out by Generations stay stable.
    /// </summary>
    private List<BackupGeneration> _index = new();
    /// <summary>
    /// Time of the last alert-triggered run; OnEvent allows one such run per five minutes.
    /// </summary>
    private DateTime _lastAlertSnap = DateTime.MinValue;

    public BackupService(Func<AppSettings> settings, EventLog events, string dataDir,
        IVssEngine? vss = null, Func<DateTime>? now = null,
        Func<IEnumerable<string>>? defaultSources = null)
    {
        _settings = settings;
        _events = events;
        _dataDir = dataDir;
        _indexPath = Path.Combine(dataDir, "backup-index.json");
        _vss = vss;
        _now = now ?? (() => DateTime.UtcNow);
        _defaultSources = defaultSources
            ?? (() => new[] { Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) });
        // An IO or JSON error while loading starts with an empty index instead of failing
        // construction; a file holding JSON null also yields an empty list.
        try { if (File.Exists(_indexPath)) _index = JsonSerializer.Deserialize<List<BackupGeneration>>(File.ReadAllText(_indexPath)) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException) { _index = new(); }
    }


    private readonly List<IBackupMetadataSink> _sinks = new();

    /// <summary>
    /// Duplicates are not filtered, so a sink registered twice receives each publication twice.
    /// </summary>
    public void RegisterMetadataSink(IBackupMetadataSink s) { lock (_lock) _sinks.Add(s); }

    public string TargetRoot
    {
        get
        {
            // Read on every access. An empty TargetDir with data dir C:\Data gives
            // C:\Data\backup\SEC-Backup; TargetDir D:\B gives D:\B\SEC-Backup.
            var dir = _settings().Backup.TargetDir;
            return Path.Combine(string.IsNullOrEmpty(dir) ? Path.Combine(_dataDir, "backup") : dir, "SEC-Backup");
        }
    }

    /// <summary>
    /// Returns a new list sorted newest first, so callers can enumerate without holding the lock
    /// while the index changes.
    /// </summary>
    public IReadOnlyList<BackupGeneration> Generations { get { lock (_lock) return new List<BackupGeneration>(_index.OrderByDescending(g => g.TimeUtc)); } }

    public IReadOnlyList<string> SourceFolders
    {
        get
        {
            var raw = _settings().Backup.Sources;
            // Configured sources win outright; the defaults apply only when none are configured.
            // Blank entries are then dropped and case-only duplicates collapse to the first one.
            var src = raw.Count > 0 ? raw : _defaultSources().ToList();
            return src.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    public IsolationInfo Isolation()
    {
        try
        {
            // Non-Windows systems are rated by mount point and file system instead of drive
            // letters.
            if (!OperatingSystem.IsWindows()) return IsolationUnix(Path.GetFullPath(TargetRoot));
            var target = Path.GetPathRoot(Path.GetFullPath(TargetRoot)) ?? "";
            // A UNC root begins with two backslashes and is rated before a DriveInfo is built for
            // it.
            if (target.StartsWith("\\\\")) return new IsolationInfo(true, "Netzlaufwerk");
            var sys = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
            // Example: with Windows on C:\ and a target of C:\Data\backup, both roots are C:\, so
            // the target is reported as not separate.
            if (string.Equals(target, sys, StringComparison.OrdinalIgnoreCase))
                return new IsolationInfo(false, "Gleiches Laufwerk wie Windows: bei einer Kompromittierung nicht geschützt. Bitte ein anderes oder ein Wechsellaufwerk wählen.");
            // Fixed and other drive types fall to the last arm, which still counts as separate but
            // advises an extra removable copy.
            var t = new DriveInfo(target).DriveType;
            return t switch
            {
                DriveType.Removable => new IsolationInfo(true, "Wechsellaufwerk (nach der Sicherung am besten abziehen)"),
                DriveType.Network => new IsolationInfo(true, "Netzlaufwerk"),
                _ => new IsolationInfo(true, "Anderes Laufwerk (bleibt angeschlossen; für echten Schutz zusätzlich eine Rettungskopie auf ein Wechsellaufwerk legen)"),
            };
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        { return new IsolationInfo(false, "Ziel nicht bestimmbar"); }
    }

    /// <summary>
    /// Gegenstück für Nicht-Windows-Systeme: sucht den längsten passenden
    /// Einhängepunkt des Zielpfads und bewertet ihn nach seinem Dateisystem.
    /// </summary>
    public static IsolationInfo IsolationUnix(string fullPath)
    {
        DriveInfo? mount = null;
        // Picks the longest mount point that contains the path. Example: mounts "/" and
        // "/mnt/backup/" with path /mnt/backup/SEC-Backup; "/" always qualifies, but "/mnt/backup"
        // matches by prefix and is longer, so it wins.
        foreach (var d in DriveInfo.GetDrives())
        {
            // Abschließenden Trenner entfernen, damit der Pfadvergleich nicht
            // an einem "/" am Ende des Einhängepunkts scheitert.
            var m = d.Name.TrimEnd('/');
            if (fullPath == m || fullPath.StartsWith(m + "/") || d.Name == "/")
                if (mount == null || d.Name.Length > mount.Name.Length) mount = d;
        }
        // A path that resolves only to the root mount shares the system's file system and is rated
        // as not separate.
        if (mount == null || mount.Name == "/")
            return new IsolationInfo(false, "Gleiches Dateisystem wie das System: bei einer Kompromittierung nicht geschützt. Bitte ein eigenes Laufwerk oder Netzlaufwerk einhängen und dort sichern.");
        // The format is lowercased before comparison; the listed names are network file systems,
        // and any other format counts as a separate local file system.
        var fs = mount.DriveFormat.ToLowerInvariant();
        if (fs is "nfs" or "nfs4" or "cifs" or "smb3" or "smbfs" or "sshfs" or "fuse.sshfs")
            return new IsolationInfo(true, "Netzlaufwerk (" + mount.Name + ")");
        return new IsolationInfo(true, "Anderes Dateisystem (" + mount.Name + "; bleibt eingehängt, für echten Schutz zusätzlich eine Rettungskopie auf ein abgezogenes Laufwerk legen)");
    }

    /// <summary>Eine Generation anlegen. Läuft bereits eine, kommt null.</summary>
    public async Task<BackupGeneration?> RunAsync(string kind = "manual", string reason = "", CancellationToken ct = default)
    {
        // Eine Generation ist minutenlanges Kopieren über die ganze Quellmenge.
        // Zwei von ihnen parallel verdoppeln die Spuren im Überlappungsbereich und
        // können ein und dieselbe Datei gleichzeitig schreiben.
        if (!await _gate.WaitAsync(0, ct)) return null;
        // Run executes on the thread pool. The gate is released in finally, also when Run throws
        // or the token cancels the task before it starts.
        try { return await Task.Run(() => Run(kind, reason, ct), ct); }
        finally { _gate.Release(); }
    }

    private BackupGeneration? Latest()
    {
        // Prefers the newest complete generation and falls back to the newest of any state;
        // returns null on an empty index.
        lock (_lock)
            return _index.Where(g => g.Complete).OrderByDescending(g => g.TimeUtc).FirstOrDefault()
                ?? _index.OrderByDescending(g => g.TimeUtc).FirstOrDefault();
    }

    /// <summary>Dateien aufzählen, ohne System-, temporäre Dateien und Verknüpfungspunkte; unzugängliche Ordner werden übersprungen.</summary>
    private static IEnumerable<string> EnumerateSafe(string root)
    {
        // Eigener Stapel statt AllDirectories: ein nicht zugänglicher Unterordner darf
        // nicht den Durchlauf der ganzen Quelle kosten.
        var pending = new Stack<string>();
        // Stack order makes the walk depth-first, with the subfolders of a directory visited in
        // reverse listing order.
        pending.Push(root);
        // Reparse points are skipped for folders too, so junctions and symbolic links are not
        // followed and cannot loop the walk.
        var opts = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.Temporary | FileAttributes.ReparsePoint };
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            string[] files = Array.Empty<string>(), subs = Array.Empty<string>();
            // Files are read before subfolders, so if only the folder listing fails, that
            // directory's files are still yielded and only its subtree is lost.
            try { files = Directory.GetFiles(dir, "*", opts); subs = Directory.GetDirectories(dir, "*", opts); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            foreach (var s in subs) pending.Push(s);
            foreach (var f in files) yield return f;
        }
    }

    private static IEnumerable<string> Enumerate(string root, string skipUnder)
    {
        foreach (var p in EnumerateSafe(root))
        {
            var name = Path.GetFileName(p);
            // Names starting with "~$", ending in .tmp or named desktop.ini are dropped before the
            // path test.
            if (name.StartsWith("~$") || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            // A plain case-insensitive string prefix test: any path starting with skipUnder is
            // left out.
            if (p.StartsWith(skipUnder, StringComparison.OrdinalIgnoreCase)) continue;
            yield return p;
        }
    }

    /// <summary>
    /// Copies and hashes in one pass, so the recorded hash describes exactly the bytes written. The
    /// source share mode lets other processes keep writing or deleting it, and an existing
    /// destination is overwritten.
    /// </summary>
    private static string CopyWithHash(string src, string dest)
    {
        using var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);
        using var sha = SHA256.Create();
        var buf = new byte[81920];
        int n;
        while ((n = input.Read(buf, 0, buf.Length)) > 0)
        {
            sha.TransformBlock(buf, 0, n, null, 0);
            output.Write(buf, 0, n);
        }
        // The empty final block completes the hash; Hash is only available after it.
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // Lowercase hex of 64 characters, the same format FileHash produces, so the two can be
        // compared directly.
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    private static string FileHash(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    // ---- Prüfung ---------------------------------------------------------

    private BackupManifest? LoadManifest(string id)
    {
        // Returns null on IO, JSON or access errors, and also when the file holds JSON null.
        try { return JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(Path.Combine(TargetRoot, "gen-" + id, "manifest.json"))); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Älteste vergangene Generation starr halten, sobald die Rettungskopie fehlt.</summary>
    private void PromoteRescue()
    {
        lock (_lock)
        {
            // Acts only while no generation carries the rescue mark.
            if (_index.Any(g => g.Rescue)) return;
            // Oldest complete, non-alert generation at least one day old. Example: generations 30
            // and 20 hours old leave only the 30-hour one eligible.
            var oldPast = _index.Where(g => g.Complete && g.Kind != "alert" && _now() - g.TimeUtc >= TimeSpan.FromDays(1))
                .OrderBy(g => g.TimeUtc).FirstOrDefault();
            if (oldPast == null) return;
            _index.Remove(oldPast);
            // Remove-then-add moves the record to the end of the list; position does not matter,
            // because readers sort by time.
            _index.Add(oldPast with { Rescue = true });
            SaveIndex();
        }
    }

    /// <summary>Rettungskopie festlegen; eine bisherige Markierung wird aufgehoben.</summary>
    public bool PinRescue(string id)
    {
        lock (_lock)
        {
            var g = _index.FirstOrDefault(x => x.Id == id);
            // Unknown or incomplete generations are refused with false and the index stays
            // unchanged.
            if (g == null || !g.Complete) return false;
            // Every existing mark is cleared first, so after the add exactly one generation is the
            // rescue copy.
            for (var i = 0; i < _index.Count; i++) if (_index[i].Rescue) _index[i] = _index[i] with { Rescue = false };
            _index.RemoveAll(x => x.Id == id);
            _index.Add(g with { Rescue = true });
            SaveIndex();
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Manifest und jede in dieser Generation gespeicherte Datei gegen den
    /// SHA-256 prüfen.
    /// </summary>
    public VerifyResult Verify(string id, CancellationToken ct = default)
    {
        var g = Generations.FirstOrDefault(x => x.Id == id);
        // An unknown id has no manifest to trust, so it is reported as damaged, not as OK.
        if (g == null) return new VerifyResult(id, 0, 0, 0, true);

        var manifestPath = Path.Combine(TargetRoot, "gen-" + id, "manifest.json");
        // The manifest is trusted only if it exists and its hash equals the one kept in the index,
        // outside the backup target.
        var manifestDamaged = !File.Exists(manifestPath) || FileHash(manifestPath) != g.ManifestSha256;
        var man = LoadManifest(id);
        int ok = 0, missing = 0, changed = 0;
        // With a damaged or unreadable manifest no files are counted, and all three counts stay
        // zero.
        if (man != null && !manifestDamaged)
        {
            // Only files this generation stored itself are checked; inherited entries live in
            // older generations and are checked there or by Rollback.
            foreach (var e in man.Entries.Where(e => e.Stored == id))
            {
                ct.ThrowIfCancellationRequested();
                var p = Path.Combine(TargetRoot, "gen-" + id, "files", e.Label, e.Rel);
                if (!File.Exists(p)) { missing++; continue; }
                // A present file counts as ok before its hash is compared. Example: 10 entries, 1
                // absent and 1 with another hash give ok 9, missing 1, changed 1.
                ok++;
                try { if (FileHash(p) != e.Sha256) changed++; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { changed++; }
            }
        }

        var result = new VerifyResult(id, ok, missing, changed, manifestDamaged);
        lock (_lock)
        {
            // The entry is read again under the lock, so a pin or prune made while hashing is kept.
            var i = _index.FindIndex(x => x.Id == id);
            // The index is saved even when the id has meanwhile been removed and nothing was
            // updated.
            if (i >= 0) _index[i] = _index[i] with { Verified = result.Ok, VerifiedUtc = _now() };
            SaveIndex();
        }
        if (!result.Ok)
            _events.Write(EventLevel.Critical, Source, $"Sicherung beschädigt oder verändert: Generation {id}",
                $"{missing} fehlend, {changed} abweichende Prüfsumme(n){(manifestDamaged ? ", Manifest verändert" : "")} | Diese Sicherung nicht für eine Wiederherstellung verwenden.");
        else _events.Write(EventLevel.Info, Source, $"Sicherung geprüft: Generation {id} in Ordnung ({ok} Dateien).");
        // Metadata is published before Changed is raised, so observers and remote sinks see the
        // new verification state.
        Publish();
        Changed?.Invoke();
        return result;
    }

    public List<VerifyResult> VerifyAll(CancellationToken ct = default)
        => Generations.Where(g => g.Complete).Take(3)
        .Concat(Generations.Where(g => g.Rescue)).DistinctBy(g => g.Id)
        .Select(g => Verify(g.Id, ct)).ToList();

    /// <summary>Die letzte vollständige und fehlerfreie Generation vor einem Zeitpunkt.</summary>
    public BackupGeneration? LastClean(DateTime? before = null)
        => Generations.Where(g => g.Complete && g.Verified && g.Kind != "alert" && (before == null || g.TimeUtc < before)).FirstOrDefault();

    /// <summary>
    /// Die erste Datei der letzten sauberen Generation, deren Originalpfad der
    /// Aufrufer als passend erkennt. Liefert den Originalpfad, die Prüfsumme,
    /// die Größe und wo in der Sicherung die Datei liegt.
    /// </summary>
    public (string Path, string Sha256, long Size, string StoredPath)? FindInLastClean(Func<string, bool> match)
    {
        // No cutoff, so this is the newest complete, verified, non-alert generation.
        var g = LastClean();
        if (g == null) return null;
        var m = LoadManifest(g.Id);
        if (m == null) return null;
        foreach (var e in m.Entries)
        {
            // Entries whose label has no source in the manifest cannot be mapped back to an
            // original path and are skipped.
            var root = m.Sources.FirstOrDefault(s => s.Label == e.Label)?.Root;
            if (root == null) continue;
            // The predicate sees the resolved full original path; entries whose Rel is rooted,
            // contains "..", or escapes the root are never offered to it.
            var orig = SafeJoin(root, e.Rel);
            if (orig == null || !match(orig)) continue;
            // Built from Stored, so it may point into an older generation that holds the bytes.
            var src = Path.Combine(TargetRoot, "gen-" + e.Stored, "files", e.Label, e.Rel);
            return (orig, e.Sha256, e.Size, src);
        }
        return null;
    }

    /// <summary>Wiederherstellung in einen frischen Ordner; das Original wird nie angefasst.</summary>
    public (int Restored, string Folder) RestoreToFolder(string id, string destinationRoot, CancellationToken ct = default)
    {
        var m = LoadManifest(id) ?? throw new InvalidOperationException("Manifest nicht lesbar.");
        // The folder name is fixed per generation, and copies do not overwrite, so a second
        // restore of the same id into the same root throws at the first existing file.
        var dest = Path.Combine(destinationRoot, "SEC-Wiederherstellung-" + id);
        int n = 0;
        foreach (var e in m.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var src = Path.Combine(TargetRoot, "gen-" + e.Stored, "files", e.Label, e.Rel);
            // Label und Rel kommen aus dem Manifest. Ein manipuliertes
            // Manifest darf sonst aus dem neuen Ordner hinausschreiben.
            var label = m.Sources.FirstOrDefault(s => s.Label == e.Label)?.Root is { } r ? Path.GetFileName(r.TrimEnd('\\', '/')) : e.Label;
            // Ein Laufwerksstamm hat keinen Ordnernamen, und zwei Quellen können gleich enden:
            // dann benennt das eindeutige Label der Sicherung den Ordner.
            if (label.Length == 0 || m.Sources.Any(s => s.Label != e.Label && (string.Equals(s.Label, label, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileName(s.Root?.TrimEnd('\\', '/')), label, StringComparison.OrdinalIgnoreCase)))) label = e.Label;
            var labelDir = SafeJoin(dest, label);
            var target = labelDir == null ? null : SafeJoin(labelDir, e.Rel);
            // Stored files that are absent are skipped and not counted in the result.
            if (target == null || !File.Exists(src)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(src, target, false);
            File.SetAttributes(target, FileAttributes.Normal); // Quellattribute nicht mitnehmen
            n++;
        }
        _events.Write(EventLevel.Info, Source, $"Wiederhergestellt: {n} Dateien aus Generation {id}", dest);
        return (n, dest);
    }

    /// <summary>Beschützt einen Pfad gegen Ausbruch aus dem Zielordner.</summary>
    private static string? SafeJoin(string root, string rel)
    {
        // Rooted paths and any ".." segment are rejected outright, whichever separator is used.
        if (Path.IsPathRooted(rel) || rel.Split('\\', '/').Contains("..")) return null;
        var full = Path.GetFullPath(Path.Combine(root, rel));
        // The root gets a trailing separator before the prefix test, so C:\dest does not accept
        // C:\dest2\x; the comparison ignores case only on Windows.
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return null;
        return full;
    }

    // ---- Rollback: Dateien an ihren Originalort zurückschreiben ----

    /// <summary>
    /// Dateien aus einer geprüften Generation wiederherstellen; wo ein Inhalt
    /// abweicht, wird die jetzige Datei vorher unter
    /// rollback\&lt;rollback-id&gt; gesichert und ist für rollback-undo
    /// zurücknehmbar.
    /// </summary>
    public record RollbackJournal(string Id, string GenerationId, DateTime TimeUtc, List<RollbackItem> Items);
    
    /// <summary>
    /// Moved is where the previous file was put aside, or null when none existed. RestoredSha256 is
    /// the restored content's hash and is empty for twins. Kind is "restored" or "twin".
    /// </summary>
    public record RollbackItem(string Path, string? Moved, string RestoredSha256, string Kind = "restored");

    public RollbackJournal Rollback(string generationId, CancellationToken ct = default)
    {
        // Order matters: the generation must be complete and verified, and inherited files must
        // match, before any file at the original location is touched.
        var g = Generations.FirstOrDefault(x => x.Id == generationId) ?? throw new InvalidOperationException("Generation nicht gefunden.");
        if (!g.Complete) throw new InvalidOperationException("Generation ist unvollständig.");
        var v = Verify(generationId, ct);
        if (!v.Ok) throw new InvalidOperationException("Die Sicherung ist beschädigt und wird nicht verwendet.");
        var man = LoadManifest(generationId) ?? throw new InvalidOperationException("Manifest nicht lesbar.");
        // Verify checks only the files this generation stores. Inherited ones lie in older
        // generations and must match this manifest too before any file is touched.
        foreach (var e in man.Entries.Where(e => e.Stored != null && e.Stored != generationId))
        {
            ct.ThrowIfCancellationRequested();
            // An unreadable inherited file hashes to null, which never matches, so it blocks the
            // rollback like a changed one.
            if (SafeHash(Path.Combine(TargetRoot, "gen-" + e.Stored, "files", e.Label, e.Rel)) != e.Sha256)
                throw new InvalidOperationException("Die Sicherung ist beschädigt und wird nicht verwendet.");
        }
        // Second-resolution timestamp from the clock; sorting these names descending in Rollbacks
        // lists the newest first.
        var rbId = _now().ToString("yyyyMMdd-HHmmss");
        var rbDir = Path.Combine(_dataDir, "rollback", rbId);

        var items = new List<RollbackItem>();
        HashSet<string>? genPaths = null;
        RollbackJournal j;
        try
        {
            foreach (var e in man.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var root = man.Sources.FirstOrDefault(s => s.Label == e.Label)?.Root;
                if (root == null) continue;
                var target = SafeJoin(root, e.Rel);
                var src = Path.Combine(TargetRoot, "gen-" + e.Stored, "files", e.Label, e.Rel);
                // Entries whose path escapes the source root, or whose stored file is absent, are
                // left out of the rollback.
                if (target == null || !File.Exists(src)) continue;
                string? moved = null;
                if (File.Exists(target))
                {
                    // Content already identical to the backup is left in place and not journaled,
                    // so undo never touches it.
                    if (SafeHash(target) == e.Sha256)
                    {
                        continue;
                    }
                    // The current file is put aside under rollback\<id>\<label>\<rel>, mirroring
                    // its place in the source.
                    moved = Path.Combine(rbDir, e.Label, e.Rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(moved)!);
                    File.Move(target, moved);
                    // Listed as soon as the original is aside, so a copy that throws below leaves it undoable.
                    items.Add(new RollbackItem(target, moved, e.Sha256));
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Copy without overwrite: the target was either moved aside above or never
                // existed.
                File.Copy(src, target, false);
                File.SetAttributes(target, FileAttributes.Normal);
                // Files that did not exist before are journaled only after the copy succeeds; undo
                // later deletes them.
                if (moved == null) items.Add(new RollbackItem(target, moved, e.Sha256));

                // Zwillinge: Erpressersoftware legt verschlüsselte Fassungen oft neben
                // dem Original ab, mit angehängter oder ausgetauschter Endung. Dateien
                // im selben Ordner, die nicht zur Generation gehören, so heißen und erst
                // nach der Generation entstanden sind, werden beiseitegelegt.
                try
                {
                    // Built once per rollback: full original paths of every manifest entry, so
                    // files belonging to the generation are never treated as twins.
                    genPaths ??= man.Entries
                        .Select(x => SafeJoin(man.Sources.FirstOrDefault(s => s.Label == x.Label)?.Root ?? "", x.Rel))
                        .OfType<string>()
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var dir = Path.GetDirectoryName(target)!;
                    var name = Path.GetFileName(target);
                    var stem = Path.GetFileNameWithoutExtension(target);
                    foreach (var p in Directory.EnumerateFiles(dir))
                    {
                        if (string.Equals(p, target, StringComparison.OrdinalIgnoreCase)) continue;
                        if (genPaths.Contains(p)) continue;
                        var f = Path.GetFileName(p);
                        // Example for report.docx: report.docx.locked matches by name prefix,
                        // report.enc by equal stem; with a stem under three characters only the
                        // prefix rule applies.
                        var verdächtig = f.StartsWith(name + ".", StringComparison.OrdinalIgnoreCase)
                            || (stem.Length >= 3 && string.Equals(Path.GetFileNameWithoutExtension(f), stem, StringComparison.OrdinalIgnoreCase));
                        if (!verdächtig) continue;
                        // Files created more than a minute before the generation existed then and
                        // are left alone; the minute allows for clock and timestamp slack.
                        if (File.GetCreationTimeUtc(p) < g.TimeUtc.AddMinutes(-1)) continue;
                        // Twins go to a separate twins folder, keeping their path relative to the
                        // source root so undo can return them.
                        var aside = Path.Combine(rbDir, "twins", e.Label, Path.GetRelativePath(root, p));
                        Directory.CreateDirectory(Path.GetDirectoryName(aside)!);
                        File.Move(p, aside);
                        items.Add(new RollbackItem(p, aside, "", "twin"));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        finally
        {
            // Written even when a step throws, so what was done up to then is listed and can be undone.
            j = new RollbackJournal(rbId, generationId, _now(), items);
            // The directory is created even if nothing was moved, so every rollback leaves a
            // journal that Rollbacks can list.
            Directory.CreateDirectory(rbDir);
            File.WriteAllText(Path.Combine(rbDir, "journal.json"), JsonSerializer.Serialize(j, Json));
        }
        // The count includes twins put aside, not only restored files.
        _events.Write(EventLevel.Warning, Source, $"Rollback ausgeführt: {items.Count} Dateien aus Generation {generationId} wiederhergestellt", "Frühere Dateien liegen unter " + rbDir + " (Rücknahme möglich).");
        return j;
    }

    /// <summary>Einen ausgeführten Rollback zurücknehmen.</summary>
    public (int Reverted, int Skipped) UndoRollback(string rollbackId)
    {
        var journalPath = Path.Combine(_dataDir, "rollback", rollbackId, "journal.json");
        // An absent journal throws from the file read; a journal holding JSON null throws the
        // message below.
        var j = JsonSerializer.Deserialize<RollbackJournal>(File.ReadAllText(journalPath)) ?? throw new InvalidOperationException("Journal nicht lesbar.");
        int reverted = 0, skipped = 0;
        foreach (var it in j.Items)
        {
            try
            {
                // A twin returns only when its original name is free again; otherwise it stays
                // aside and counts as skipped.
                if (it.Kind == "twin")
                    if (it.Moved != null && File.Exists(it.Moved) && !File.Exists(it.Path)) { File.Move(it.Moved, it.Path); reverted++; }
                    else skipped++;
                else if (File.Exists(it.Path) && SafeHash(it.Path) != it.RestoredSha256) skipped++;
                else if (it.Moved != null && File.Exists(it.Moved)) { File.Delete(it.Path); File.Move(it.Moved, it.Path); reverted++; }
                else if (it.Moved == null && File.Exists(it.Path)) { File.Delete(it.Path); reverted++; }
                else skipped++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { skipped++; }
        }
        _events.Write(EventLevel.Info, Source, $"Rollback zurückgenommen: {reverted} Dateien, {skipped} übersprungen.");
        return (reverted, skipped);
    }

    public IReadOnlyList<string> Rollbacks()
    {
        var root = Path.Combine(_dataDir, "rollback");
        if (!Directory.Exists(root)) return new List<string>();
        // Only folders with a journal are listed, newest first by their timestamp names.
        return Directory.GetDirectories(root).Where(d => File.Exists(Path.Combine(d, "journal.json"))).Select(Path.GetFileName).OrderByDescending(x => x).ToList()!;
    }

    /// <summary>
    /// Returns null on IO or access errors; null never equals a hex hash, so callers treat an
    /// unreadable file as different.
    /// </summary>
    private static string? SafeHash(string p) { try { return FileHash(p); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; } }

    /// <summary>
    /// Rettungskopie: kompletten Stand einer Generation als eigenständigen
    /// Ordner mit eigenem Manifest ausgeben, der ganz ohne diese Software
    /// lesbar ist.
    /// </summary>
    public string ExportRescueCopy(string id, string destinationRoot, CancellationToken ct = default)
    {
        // Produces the same files\<label>\<rel> layout as a generation, but flattened, so
        // inherited files from older generations are gathered into one folder.
        var m = LoadManifest(id) ?? throw new InvalidOperationException("Manifest nicht lesbar.");
        var dest = Path.Combine(destinationRoot, "SEC-Rettungskopie-" + id);
        foreach (var e in m.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var src = Path.Combine(TargetRoot, "gen-" + e.Stored, "files", e.Label, e.Rel);
            var labelDir = SafeJoin(Path.Combine(dest, "files"), e.Label);
            var tgt = labelDir == null ? null : SafeJoin(labelDir, e.Rel);
            if (tgt == null) continue;
            // Overwrites on purpose, so an export can be repeated into the same folder; stored
            // files that are absent are skipped but stay listed in the manifest.
            if (File.Exists(src)) { Directory.CreateDirectory(Path.GetDirectoryName(tgt)!); File.Copy(src, tgt, true); }
        }
        // Ensures the folder exists for the manifest even when no file was copied.
        Directory.CreateDirectory(dest);
        // Every entry's Stored is rewritten to this id, so the copy's manifest points only at its
        // own files.
        var own = new BackupManifest { Id = m.Id, TimeUtc = m.TimeUtc, Kind = m.Kind, Reason = m.Reason, Sources = m.Sources, Complete = m.Complete, Entries = m.Entries.Select(e => e with { Stored = id }).ToList() };
        File.WriteAllText(Path.Combine(dest, "manifest.json"), JsonSerializer.Serialize(own, Json));
        _events.Write(EventLevel.Info, Source, "Rettungskopie angelegt: Generation " + id, dest + " | Laufwerk jetzt abziehen und sicher aufbewahren.");
        return dest;
    }

    public void Start()
    {
        // Stopping first means repeated Start calls never leave two timers running.
        Stop();
        if (!_settings().Backup.Enabled) return;
        // First tick after two minutes, then every thirty; Tick decides whether a run or
        // verification is due, so schedules resolve to thirty-minute steps.
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(30));
    }

    public void Stop() { _timer?.Dispose(); _timer = null; }

    /// <summary>Zeitgeber anhalten und die angemeldete Ereignisbeobachtung abmelden.</summary>
    public void Dispose()
    {
        Stop();
        // Only the log passed to the most recent Attach is unsubscribed here.
        if (_attached != null) _attached.Raised -= OnEvent;
        _attached = null;
    }

    private EventLog? _attached;

    public void Attach(EventLog log)
    {
        _attached = log;
        log.Raised += OnEvent;
    }

    private void Tick()
    {
        try
        {
            var b = _settings().Backup;
            if (!b.Enabled) return;
            // Alert snapshots are ignored, so they do not postpone the scheduled generation.
            var latest = Generations.Where(g => g.Kind != "alert").FirstOrDefault();
            // Intervals below one hour are raised to one hour. The run is not awaited; while
            // another one holds the gate, RunAsync returns null and this tick starts nothing.
            if (latest == null || _now() - latest.TimeUtc >= TimeSpan.FromHours(Math.Max(1, b.IntervalHours)))
                _ = RunAsync("scheduled", "regelmäßig");
            // Newest verification stamp across all generations, or MinValue when none exists, so
            // the first tick verifies as soon as any generation exists.
            var lastVerify = Generations.Where(g => g.VerifiedUtc != null).Select(g => g.VerifiedUtc!.Value).DefaultIfEmpty(DateTime.MinValue).Max();
            // VerifyAll runs synchronously on the timer thread and hashes files, so a long check
            // delays nothing but later ticks.
            if (_now() - lastVerify >= TimeSpan.FromHours(Math.Max(1, b.VerifyIntervalHours)) && Generations.Count > 0) VerifyAll();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException) { /* Zeitgeber läuft weiter, dieser Lauf entfällt */ }
    }

    private void OnEvent(SecurityEvent e)
    {
        try
        {
            var b = _settings().Backup;
            if (!b.Enabled || !b.SnapshotOnAlert) return;
            // Ransomware events trigger at any level other than Info, Deception events only at
            // Critical.
            var triggers = (e.Source == "Ransomware" && e.Level != EventLevel.Info) || (e.Source == "Deception" && e.Level == EventLevel.Critical);
            if (!triggers || _now().ToLocalTime() - _lastAlertSnap.ToLocalTime() < TimeSpan.FromMinutes(5)) return;
            // The stamp is set before the run starts, so a run refused by the gate still counts
            // toward the five-minute throttle.
            _lastAlertSnap = _now();
            _ = RunAsync("alert", e.Source + ": " + e.Message);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* Ereignisverarbeitung darf nicht scheitern */ }
    }

    // ---- Interne Hilfsdienste ---------------------------------------------

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };


    /// <summary>
    /// Metadaten der Sicherung als JSON für die Fernüberwachung: Trennung vom
    /// System, Aufbewahrung und die Generationen mit ihrem Prüfstatus, ohne
    /// Dateiinhalte.
    /// </summary>
    public string MetadataJson()
    {
        // Only counts, sizes, hashes and states go out; no file names or contents are included.
        var isolation = Isolation();
        return JsonSerializer.Serialize(new
        {
            format = "secbackup/1",
            computer = Environment.MachineName,
            timeUtc = _now().ToString("o"),
            separate = new { ok = isolation.Separate, reason = isolation.Description },
            keeping = new { generations = _settings().Backup.KeepGenerations, intervalHours = _settings().Backup.IntervalHours },
            generations = Generations.Select(g => new { id = g.Id, timeUtc = g.TimeUtc.ToString("o"), kind = g.Kind,
                reason = g.Reason, files = g.Files, stored = g.Stored, bytes = g.Bytes,
                complete = g.Complete, verified = g.Verified, verifiedAt = g.VerifiedUtc?.ToString("o"),
                rescue = g.Rescue, manifestSha256 = g.ManifestSha256 }),
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    private void Publish()
    {
        try
        {
            var json = MetadataJson();
            MetadataExport?.Invoke(json);
            List<IBackupMetadataSink> sinks;
            // The sink list is copied under the lock and called outside it, so a sink registered
            // during publication does not disturb the loop.
            lock (_lock) sinks = new List<IBackupMetadataSink>(_sinks);
            foreach (var s in sinks) { try { s.Publish(json); } catch (Exception ex) when (ex is not OutOfMemoryException) { /* Ziel darf nie den Sichervorgang kippen */ } }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* Ziel darf nie den Sichervorgang kippen */ }
    }

    private void SaveIndex()
    {
        // Rewrites the whole index each time; callers shown here hold _lock, and only IOException
        // is swallowed.
        try { Directory.CreateDirectory(_dataDir); File.WriteAllText(_indexPath, JsonSerializer.Serialize(_index, Json)); }
        catch (IOException) { }
    }

    private static void TryDelete(string dir)
    { try { ForceDelete(dir); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* beim nächsten Lauf erneut */ } }

    private static void ForceDelete(string dir)
    {
        if (!Directory.Exists(dir)) return;
        // Attributes are reset first so read-only files do not stop the recursive delete.
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(dir, true);
    }
}
