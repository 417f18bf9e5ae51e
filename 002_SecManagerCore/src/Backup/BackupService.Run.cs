/*
 * Builds one backup generation from the source folders and then trims old ones. Run walks each
 * source root and copies new or changed files into gen-<id>/files/<label>/<rel>, hashing them as
 * it copies. Unchanged files keep pointing at the generation that already holds their bytes. Run
 * then writes manifest.json, adds the generation to the index under _lock, and calls
 * PromoteRescue, Prune, Publish and Changed in that order. Prune picks generations to remove, and
 * Drop moves files that are still inherited into a newer generation before deleting the old
 * folder.
 */
using System.IO;
using System.Text.Json;
using SecManager.Core.Events;

namespace SecManager.Core.Backup;

/// <summary>Schattenkopie (Windows-VSS), aus der gesperrte Dateien gelesen werden.</summary>
public interface IVssEngine
{
    /// <summary>Legt eine Schattenkopie an und liefert ihren Stammpfad, oder null.</summary>
    string? CreateSnapshot();
}

/// <summary>Nimmt die Metadaten der Sicherung (JSON) entgegen, etwa für die Fernüberwachung.</summary>
public interface IBackupMetadataSink
{
    void Publish(string json);
}

public sealed partial class BackupService
{
    // ---- Sicherung: eine Generation anlegen -------------------------------

    private BackupGeneration? Run(string kind, string reason, CancellationToken ct)
    {
        // Settings are read once, so a change made during the run only takes effect on the next
        // run.
        var b = _settings().Backup;
        var time = _now();
        var id = time.ToString("yyyyMMdd-HHmmss");
        // Zwei Läufe in derselben Sekunde dürfen die ältere Generation nicht überschreiben.
        for (var i = 2; Directory.Exists(Path.Combine(TargetRoot, "gen-" + id)); i++) id = time.ToString("yyyyMMdd-HHmmss") + "-" + i;
        // A second run in the same second gets the id yyyyMMdd-HHmmss-2 and a third gets -3,
        // because the loop tests the folder again for each suffix.
        var genDir = Path.Combine(TargetRoot, "gen-" + id);

        // Unveränderter Inhalt der Vorgänger-Generation wird nur referenziert.
        var prev = Latest() is { } pg ? LoadManifest(pg.Id) : null;
        // Maps the absolute source path (the previous root joined with Rel) to the previous entry.
        // Entries whose label has no root, or whose Stored is null, are left out and get copied
        // again.
        var known = new Dictionary<string, BackupEntry>();
        foreach (var e in prev?.Entries ?? new())
            if (prev!.Sources.FirstOrDefault(s => s.Label == e.Label)?.Root is { } r && e.Stored != null) known[Path.Combine(r, e.Rel)] = e;

        var man = new BackupManifest { Id = id, TimeUtc = time, Kind = kind, Reason = reason };
        var skipUnder = Path.GetFullPath(TargetRoot);
        // stored counts only fresh copies. Files over MaxFileBytes are counted in tooBig and get
        // no entry at all.
        int stored = 0, failed = 0, tooBig = 0;
        long bytes = 0;
        // snap is shared by the whole run, and snapTried ensures at most one snapshot is
        // requested, even if that request returns null.
        string? snap = null;
        var snapTried = false;
        var cancelled = false;
        var roots = SourceFolders.Select(Path.GetFullPath).ToList();
        // Ein benannter Quellordner, der fehlt (abgezogenes Laufwerk), gilt als nicht gelesen; fehlende Standardordner nicht.
        var missing = b.Sources.Count > 0 ? roots.Where(r => !Directory.Exists(r)).ToList() : new();
        // The folder is created before copying, so a cancelled run still leaves a folder with its
        // manifest.
        Directory.CreateDirectory(genDir);
        try
        {
            foreach (var root in roots.Where(Directory.Exists))
            {
                var name = Path.GetFileName(root.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : "root";
                var label = name;
                // Two roots such as D:\Work\Docs and E:\Docs become Docs and Docs-2, in the order
                // of SourceFolders.
                for (var i = 2; man.Sources.Any(s => s.Label == label); i++) label = name + "-" + i;
                man.Sources.Add(new SourceRoot(label, root));
                foreach (var p in Enumerate(root, skipUnder))
                {
                    // Cancellation is checked once per file and ends in the outer catch, which
                    // keeps the entries collected so far.
                    ct.ThrowIfCancellationRequested();
                    var rel = Path.GetRelativePath(root, p);
                    var dest = Path.Combine(genDir, "files", label, rel);
                    try
                    {
                        var fi = new FileInfo(p);
                        if (fi.Length > MaxFileBytes) { tooBig++; continue; }
                        // The previous entry is reused only when it has the same label and its
                        // stored copy still exists in gen-<Stored>. Otherwise old is null and the
                        // file is copied.
                        if (!known.TryGetValue(p, out var old) || old.Label != label || !File.Exists(Path.Combine(TargetRoot, "gen-" + old.Stored, "files", label, rel))) old = null;
                        // Gleiche Größe und Änderungszeit: ohne Lesen übernehmen.
                        if (old != null && old.Size == fi.Length && old.ModifiedUtc == fi.LastWriteTimeUtc) { man.Entries.Add(old); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        string hash;
                        // The returned hash is compared with the previous entry's Sha256 below.
                        try { hash = CopyWithHash(p, dest); }
                        catch (IOException) when (b.UseVss && _vss != null)
                        {
                            // Gesperrte Datei (Postfach o. Ä.): aus der Schattenkopie lesen.
                            if (!snapTried) { snapTried = true; snap = _vss.CreateSnapshot(); }
                            // Without a snapshot the IOException propagates to the outer catch and
                            // the file counts as failed.
                            if (snap == null) throw;
                            // The path inside the snapshot is relative to the path root:
                            // C:\Users\a\mail.pst is read as <snap>\Users\a\mail.pst.
                            hash = CopyWithHash(Path.Combine(snap, Path.GetRelativePath(Path.GetPathRoot(p)!, p)), dest);
                        }
                        // Nur berührt, Inhalt gleich: die neue Kopie entfällt.
                        if (old != null && old.Sha256 == hash)
                        {
                            // The copy is deleted before it is made ReadOnly, and the reused entry
                            // keeps its older Stored id.
                            File.Delete(dest);
                            man.Entries.Add(old with { Size = fi.Length, ModifiedUtc = fi.LastWriteTimeUtc });
                            continue;
                        }
                        // The failure cleanup clears this attribute before it deletes the file.
                        File.SetAttributes(dest, FileAttributes.ReadOnly);
                        man.Entries.Add(new BackupEntry(label, rel, fi.Length, fi.LastWriteTimeUtc, hash, id));
                        stored++;
                        bytes += new FileInfo(dest).Length;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // A failed file gets no entry, so it is absent from this generation.
                        failed++;
                        try { if (File.Exists(dest)) { File.SetAttributes(dest, FileAttributes.Normal); File.Delete(dest); } } catch (IOException) { }
                    }
                }
            }
        }
        catch (OperationCanceledException) { cancelled = true; }
        // Missing named sources or cancellation make the generation incomplete; unreadable files
        // only raise the event level to Warning.
        man.Complete = !cancelled && missing.Count == 0;

        var manifestPath = Path.Combine(genDir, "manifest.json");
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(man, Json));
        var gen = new BackupGeneration(id, time, kind, reason, man.Entries.Count, stored, bytes, man.Complete, false, null, false, FileHash(manifestPath));
        lock (_lock) { _index.Add(gen); SaveIndex(); }
        _events.Write(man.Complete && failed == 0 ? EventLevel.Info : EventLevel.Warning, Source,
            $"Sicherung erstellt: Generation {id} ({man.Entries.Count} Dateien, {stored} neu gespeichert)",
            $"{failed} nicht lesbar, {tooBig} über 2 GB übersprungen{(cancelled ? ", abgebrochen" : "")}{(missing.Count > 0 ? ", Quelle fehlt: " + string.Join(", ", missing) : "")} | {TargetRoot}");
        PromoteRescue();
        // Prune runs after the index holds the new generation, so the new one is counted and
        // protected through its id.
        Prune(b, id);
        Publish();
        Changed?.Invoke();
        return gen;
    }

    /// <summary>Älteste Generationen entfernen, bis Anzahl und Größe passen; die Rettungskopie und die neue bleiben.</summary>
    private void Prune(BackupSettings b, string newest)
    {
        // The loop ends when the limits are met or no generation may be removed. The newest
        // generation alone never counts as a victim, so the loop cannot run forever.
        while (true)
        {
            var gens = Generations.OrderBy(g => g.TimeUtc).ToList();
            // With KeepGenerations 3 and four non-rescue generations, the oldest one is dropped,
            // the count is taken again, and the loop stops. The size limit uses 1 GB = 1073741824
            // bytes.
            var over = gens.Count(g => !g.Rescue) > b.KeepGenerations
                || (b.MaxSizeGb > 0 && FolderBytes(TargetRoot) > b.MaxSizeGb * 1073741824L);
            var victim = over ? gens.FirstOrDefault(g => !g.Rescue && g.Id != newest) : null;
            if (victim == null) return;
            // rest keeps the time order, so the first generation that inherits a file receives it.
            Drop(victim, gens.Where(g => g.Id != victim.Id));
        }
    }

    /// <summary>
    /// Eine Generation löschen. Dateien, die jüngere Generationen von ihr erben, wandern vorher in
    /// die älteste von ihnen, damit jede verbleibende Generation vollständig bleibt.
    /// </summary>
    private void Drop(BackupGeneration victim, IEnumerable<BackupGeneration> rest)
    {
        var vDir = Path.Combine(TargetRoot, "gen-" + victim.Id);
        // Maps label/rel to the generation that now holds the file.
        var movedTo = new Dictionary<string, string>();
        foreach (var g in rest)
        {
            var m = LoadManifest(g.Id);
            if (m == null || !m.Entries.Any(e => e.Stored == victim.Id)) continue;
            for (var i = 0; i < m.Entries.Count; i++)
            {
                var e = m.Entries[i];
                if (e.Stored != victim.Id) continue;
                // If B and C both inherit Docs/a.txt from the victim, the file moves into gen-B
                // and both manifests are changed to Stored = B.
                if (!movedTo.TryGetValue(e.Label + "/" + e.Rel, out var to))
                {
                    movedTo[e.Label + "/" + e.Rel] = to = g.Id;
                    var from = Path.Combine(vDir, "files", e.Label, e.Rel);
                    var dest = Path.Combine(TargetRoot, "gen-" + to, "files", e.Label, e.Rel);
                    // If the source file is missing, the entry is still repointed.
                    if (File.Exists(from)) { Directory.CreateDirectory(Path.GetDirectoryName(dest)!); File.Move(from, dest); }
                }
                m.Entries[i] = e with { Stored = to };
            }
            var path = Path.Combine(TargetRoot, "gen-" + g.Id, "manifest.json");
            // The manifest is written before its hash is stored in the index, because
            // ManifestSha256 must match the rewritten file.
            File.WriteAllText(path, JsonSerializer.Serialize(m, Json));
            // Stored and Bytes count only the entries this generation now holds. Bytes sums the
            // entries' source sizes.
            var own = m.Entries.Where(e => e.Stored == g.Id).ToList();
            // The entry is read again under the lock, so a pin or verify made meanwhile is kept.
            lock (_lock) { var i = _index.FindIndex(x => x.Id == g.Id); if (i >= 0) _index[i] = _index[i] with { Stored = own.Count, Bytes = own.Sum(e => e.Size), ManifestSha256 = FileHash(path) }; }
        }
        // The victim folder is removed only after all inherited files have been moved out of it.
        TryDelete(vDir);
        lock (_lock) { _index.RemoveAll(x => x.Id == victim.Id); SaveIndex(); }
        _events.Write(EventLevel.Info, Source, "Alte Generation entfernt: " + victim.Id);
    }

    /// <summary>
    /// Counts every file under the target root, including rescue copies and the index, and gives 0
    /// if the root is missing.
    /// </summary>
    private static long FolderBytes(string dir)
        => Directory.Exists(dir) ? new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
}
