/*
 * Builds an offline evidence ZIP after a detection alert. It walks the configured folder roots for
 * files touched since shortly before the alert, sets ransom notes apart, and measures each
 * remaining file's entropy and header bytes. It then picks high-entropy files with stacked or
 * frequently repeated unusual extensions as samples, within count and byte limits. The archive
 * gets the samples, the notes, optional originals from the backup, a JSON manifest, a sha256sum
 * list, an indicator summary, optional scrubbed events and a readme. Finally it hashes the
 * finished package, logs the result and returns it. A single Pseudonymizer and one warnings list
 * are shared by all steps of one Collect call.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SecManager.Core.Ai;
using SecManager.Core.Backup;
using SecManager.Core.Detection;
using SecManager.Core.Events;
using SecManager.Core.Export;
namespace SecManager.Core.Forensics;
/// <summary>
/// Forensic Evidence Collector — builds an offline, auditable evidence package after a ransomware detection.
/// Selects likely-encrypted files, creates a pseudonymized ZIP with SHA-256 manifest, ransom notes,
/// and optionally an original file (known-plaintext pair) for cryptanalysis.
/// </summary>
public sealed partial class EvidenceCollector(Func<AppSettings> settings, EventLog events, string dataDir,
    BackupService? backup = null, Func<DateTime>? now = null, string? version = null,
    Func<IEnumerable<string>>? roots = null)
{
    /// <summary>
    /// Returns the folders to scan with missing folders dropped and nested folders reduced to their
    /// outermost parent.
    /// </summary>
    public IReadOnlyList<string> Roots()
    {
        // An injected roots delegate replaces the whole lookup, so settings and backup folders are
        // then not consulted.
        if (roots != null)
            return Outermost(roots().Where(Directory.Exists));
        var cfg = settings();
        var list = new List<string>();
        if (backup != null) list.AddRange(backup.SourceFolders);
        list.AddRange(cfg.WatchFolders);
        list.AddRange(cfg.Deception.Folders);
        // The Documents and Desktop fallback applies only when all three sources are empty.
        // Configured folders that no longer exist still count as configured, so the filtered
        // result can then be empty.
        if (list.Count == 0)
        {
            list.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            list.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }
        return Outermost(list.Where(Directory.Exists));
    }

    // Keep only the outermost folders of a nested set
    private static List<string> Outermost(IEnumerable<string> dirs)
    {
        // Paths are normalized and a trailing separator is trimmed before deduplication, so
        // "C:\Data\" and "c:\data" count as one. A root such as "C:\" or "/" keeps its separator.
        var all = dirs.Select(d => Path.TrimEndingDirectorySeparator(Path.GetFullPath(d)))
                      .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A folder is dropped when another, different folder plus a separator is a prefix of it.
        // Example: with C:\Data and C:\Data\Sub, Sub is dropped, while C:\DataX stays. TrimEnd
        // keeps a root such as C:\ from turning into a doubled separator.
        char sep = Path.DirectorySeparatorChar;
        return all.Where(d => !all.Any(o => o != d
            && d.StartsWith(o.TrimEnd(sep) + sep, StringComparison.OrdinalIgnoreCase))).ToList();
    }
    /// <summary>
    /// Extensions that the repeated-extension rule in Collect never treats as encryption markers.
    /// </summary>
    private static readonly string[] Benign =
    [
        ".zip", ".rar", ".7z", ".gz", ".tar", ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic",
        ".mp3", ".mp4", ".mkv", ".avi", ".mov", ".flac", ".pdf", ".docx", ".xlsx", ".pptx", ".odt",
        ".ods", ".iso", ".msi", ".cab", ".tmp", ".crdownload", ".part"
    ];
    /// <summary>
    /// Extensions that mark a file as executable and that can never be ransom notes. Executables
    /// are hashed but never copied into the package.
    /// </summary>
    private static readonly string[] Executable =
    [
        ".exe", ".dll", ".sys", ".scr", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".jse", ".hta", ".lnk",
        ".msi", ".com", ".jar", ".wsf", ".sh", ".so", ".elf", ".py", ".pl", ".rb", ".bin", ".run", ".appimage"
    ];
    /// <summary>
    /// Common document and media extensions, used to spot an original extension left inside a
    /// longer name and to find where an appended suffix starts.
    /// </summary>
    private static readonly string[] KnownDocs =
        [".txt", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".pdf", ".jpg", ".jpeg", ".png",
         ".csv", ".odt", ".ods", ".rtf", ".bmp", ".mp3", ".mp4", ".zip", ".sql", ".xml", ".json",
         ".html", ".md", ".psd", ".dwg"];
    /// <summary>
    /// Tested against the file name only. All alternatives match anywhere in the name except ^_,
    /// which needs a leading underscore.
    /// </summary>
    private static readonly Regex NoteName = new(
        @"(?i)(readme|how.?to|decrypt|recover|restore|wiederherstell|entschl|liesmich|lies.?mich|help|instruction|!!!|^_)",
        RegexOptions.Compiled);
    /// <summary>
    /// Tested against the first block of a note's text and reused in Collect to list the keywords
    /// that were found.
    /// </summary>
    private static readonly Regex NoteText = new(
        @"(?i)(bitcoin|\bbtc\b|monero|wallet|decrypt|ransom|lösegeld|loesegeld|entschlüssel|entschluessel|tor browser|\.onion|your files|ihre dateien|verschlüsselt|encrypted)",
        RegexOptions.Compiled);

    /// <summary>
    /// A ransom note: a name like one (NoteName), not an executable type, and text within its first
    /// 64 KiB that speaks of ransom (NoteText). The text is handed back for the keywords.
    /// </summary>
    private static bool IsNote(FileInfo fi, out string text)
    {
        // Non-notes hand back an empty text.
        text = "";
        if (!NoteName.IsMatch(fi.Name) || Executable.Contains(fi.Extension.ToLowerInvariant())) return false;
        // The share flags let the read succeed while another process holds the file open for
        // writing or deletion. An IOException here reaches the catch in Collect, which then skips
        // the file entirely.
        using var r = new StreamReader(new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        var buf = new char[65536];
        // ReadBlock counts characters, so the limit is 65536 decoded characters, and fewer at end
        // of file.
        text = new string(buf, 0, r.ReadBlock(buf, 0, buf.Length));
        return NoteText.IsMatch(text);
    }

    /// <summary>
    /// Runs three passes: collect metadata for recent files, choose samples within the limits, then
    /// write the archive. Cancellation throws OperationCanceledException between files.
    /// </summary>
    public EvidenceResult Collect(DetectionAlert alert, string outputDir, EvidenceOptions? opts = null,
        CancellationToken ct = default)
    {
        opts ??= new EvidenceOptions();
        var warnings = new List<string>();
        // The window starts ten minutes before the alert's first time. A first time within an hour
        // of DateTime.MinValue counts as unset, which also keeps AddMinutes(-10) from going below
        // MinValue, where it would throw. In that case the window is the last six hours.
        DateTime since = alert.FirstTime > DateTime.MinValue.AddHours(1)
            ? alert.FirstTime.AddMinutes(-10)
            : (now != null ? now() : DateTime.Now).AddHours(-6);
        // This one instance scrubs every text field written into this package.
        var p = new Pseudonymizer(Pseudonymizer.NewKey(), LocalContext.Current());

        // ---------- Pass 1: light metadata only (no bulk hashing, so the scan stays fast)
        var cands = new List<Cand>();
        var notes = new List<(string Path, string Text)>();
        // Counts every enumerated file, including those later skipped as too old.
        int scanned = 0;
        foreach (var root in Roots())
        {
            foreach (var f in EnumerateSafe(root))
            {
                ct.ThrowIfCancellationRequested();
                // The counter is shared across all roots, and break leaves only the current root.
                // The warning is added once.
                if (++scanned > 60000) { if (!warnings.Contains(CountWarning)) warnings.Add(CountWarning); break; }
                try
                {
                    var fi = new FileInfo(f);
                    // The later of creation and write time is used, so a file freshly created with
                    // an old write time still falls inside the window.
                    var lastTouch = fi.CreationTimeUtc > fi.LastWriteTimeUtc ? fi.CreationTimeUtc : fi.LastWriteTimeUtc;
                    if (lastTouch.ToLocalTime() < since) continue;
                    string ext = fi.Extension.ToLowerInvariant();
                    // Notes are detected before probing, so a note never becomes a sample or an
                    // executable entry.
                    if (IsNote(fi, out var text)) { notes.Add((f, text)); continue; }
                    var (ent, magic) = Probe(f, fi.Length);
                    // Besides the extension list, the header marks a file as executable when it
                    // starts with the MZ bytes, the ELF signature or a #! script line.
                    cands.Add(new Cand(f, fi.Length, fi.CreationTimeUtc, fi.LastWriteTimeUtc, ext, ent, magic,
                        magic.StartsWith("4D5A") || magic.StartsWith("7F454C46") || magic.StartsWith("2321") || Executable.Contains(ext)));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        // ---------- Pass 2: select likely-encrypted files and recent executables
        var byExt = cands.Where(c => !c.Exe).GroupBy(c => c.Ext).ToDictionary(g => g.Key, g => g.Count());
        // An extension counts as a marker when it is non-empty, not benign, not a known document
        // type, and shared by at least five recent files. Example: twelve files ending in .locked
        // pass, three ending in .abc do not.
        bool keep(Cand c) => c.Ext.Length > 0 && !Benign.Contains(c.Ext) && !KnownDocs.Contains(c.Ext)
            && byExt.GetValueOrDefault(c.Ext) >= 5;
        // A file with a known inner extension, such as budget.xlsx.enc, qualifies even if fewer
        // than five files share its outer extension. Every candidate must still pass the entropy
        // test.
        var encrypted = cands.Where(c => !c.Exe && (HasKnownInnerExt(c) || keep(c)))
            .Where(ProbablyEncrypted).ToList();
        // Executables use their creation time rather than the later touch time, and only the first
        // 50 in enumeration order are kept.
        var exes = cands.Where(c => c.Exe && c.Created.ToLocalTime() >= since).Take(50).ToList();

        // Pick the samples round-robin per extension, smallest files first.
        var queues = encrypted.GroupBy(c => c.Ext)
            .Select(g => new Queue<Cand>(g.OrderBy(c => c.Size))).ToList();
        var samples = new List<Cand>();
        long total = 0;
        // Each round takes one file from every non-empty queue. Example: with MaxSamples 5, ten
        // .locked files and two .crypt files, the order is locked, crypt, locked, crypt, locked.
        while (samples.Count < opts.MaxSamples && queues.Any(g => g.Count > 0))
        {
            foreach (var q in queues)
            {
                if (q.Count == 0 || samples.Count >= opts.MaxSamples) continue;
                var c = q.Dequeue();
                // Only the part that will be stored counts toward the total, so a truncated large
                // file costs at most MaxFileBytes.
                var take = Math.Min(c.Size, opts.MaxFileBytes);
                // A file that would overflow the budget is already dequeued and is just dropped.
                // Smaller files from other queues can still fit, and the loop always ends because
                // every round shrinks some queue.
                if (total + take > opts.MaxTotalBytes) { if (!warnings.Contains(SizeWarning)) warnings.Add(SizeWarning); continue; }
                samples.Add(c); total += take;
            }
        }

        // ---------- Pass 3: write the ZIP (stream per file, hash once on the streaming path)
        Directory.CreateDirectory(outputDir);
        // The name holds the alert id and the local time. Unique appends " (n)" when the name is
        // already taken.
        var zipPath = Unique(Path.Combine(outputDir,
            $"SEC-Beweispaket-{alert.Id}-{(now != null ? now() : DateTime.Now):yyyyMMdd-HHmmss}.zip"));
        var sampleMeta = new List<object>();
        var hashLines = new List<string>();
        var noteEntries = new List<object>();
        var exeMeta = new List<object>();
        // The archive must be disposed before the package is read back for its hash, because the
        // ZIP directory is only written on dispose.
        using (var fs = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            int idx = 0;
            foreach (var c in samples)
            {
                ct.ThrowIfCancellationRequested();
                idx++;
                // Ids are numbered in selection order. A sample that fails to read still uses up
                // its number.
                var id = $"sample-{idx:000}";
                // The original name is replaced by the id, keeping up to three sanitized
                // extensions. Example: Q3 plan.docx.locked becomes sample-001.docx.locked.
                var inner = id + string.Concat(ExtChain(c.Path));
                var entry = "samples/" + inner;
                try
                {
                    // entryHash covers only the bytes stored in the ZIP, and fileHash covers the
                    // whole file as read.
                    var (entryHash, fileHash, partial, taken) = AddFile(zip, entry, c.Path, opts.MaxFileBytes);
                    // Two spaces between hash and name match the sha256sum line format.
                    hashLines.Add(entryHash + "  " + entry);
                    object? orig = null;
                    // Pairing needs a backup service, and the pair's hash and size come from the
                    // backup record, not from reading the file.
                    if (backup != null && TryPair(c.Path, out var o))
                    {
                        bool copied = false;
                        // Pairing metadata is recorded even when the original is not copied, also
                        // when it cannot be read. Original entries are not listed in hashes.sha256.
                        if (opts.IncludeOriginals && File.Exists(o.SourcePath))
                        {
                            try { AddFile(zip, "originals/" + id + ".orig", o.SourcePath, opts.MaxFileBytes); copied = true; }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                        }
                        orig = new { sha256 = o.Sha256, size = o.Size, ext = Path.GetExtension(o.Rel).ToLowerInvariant(), included = copied };
                    }
                    sampleMeta.Add(new
                    {
                        id,
                        entry,
                        namePattern = Shape(Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(c.Path))),
                        suffix = p.Scrub(Suffix(c.Path), 120),
                        extensions = string.Concat(ExtChain(c.Path)),
                        size = c.Size,
                        bytesInPackage = taken,
                        truncated = partial,
                        createdUtc = c.Created.ToString("o"),
                        modifiedUtc = c.Modified.ToString("o"),
                        sha256 = entryHash,
                        fileSha256 = fileHash,
                        entropy = Math.Round(c.Entropy, 3),
                        magic = c.Magic,
                        originalPairing = orig
                    });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { warnings.Add(id + ": Datei nicht lesbar (" + ex.GetType().Name + ")."); }
            }


            int ni = 0;
            // At most ten notes are packaged, in discovery order, each capped at 512 KiB.
            foreach (var n in notes.Take(10))
            {
                ni++;
                var id = $"note-{ni:00}";
                var entry = "ransom-notes/" + id + Path.GetExtension(n.Path).ToLowerInvariant();
                try
                {
                    // The size recorded for a note is the number of stored bytes, not the file
                    // size.
                    var (entryHash, _, _, taken) = AddFile(zip, entry, n.Path, 512 * 1024);
                    noteEntries.Add(new
                    {
                        id,
                        entry,
                        originalFileName = Path.GetFileName(n.Path),
                        size = taken,
                        sha256 = entryHash,
                        keywords = NoteText.Matches(n.Text).Select(m => m.Value.ToLowerInvariant()).Distinct().Take(12)
                    });
                    hashLines.Add(entryHash + "  " + entry);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { warnings.Add(id + ": Notiz nicht lesbar."); }

            }
            // Executables are hashed in full but never copied. A file that cannot be read gets an
            // empty hash.
            foreach (var x in exes)
                exeMeta.Add(new { kind = x.Ext, size = x.Size, sha256 = SafeHash(x.Path), reason = "ausführbare Datei: nicht enthalten (nur Prüfsumme)" });

            // Timing statistics cover every encrypted candidate, not only the packaged samples.
            var times = encrypted.Select(c => c.Modified).OrderBy(t => t).ToList();
            // Groups write times by calendar minute and takes the largest group. Example: 40 files
            // modified within 10:03 gives 40. DefaultIfEmpty keeps Max from throwing when there
            // are no candidates.
            int maxPerMinute = times.GroupBy(t => new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0)).Select(g => g.Count()).DefaultIfEmpty(0).Max();
            var encryptedByExt = encrypted.GroupBy(c => c.Ext).ToDictionary(g => g.Key, g => g.Count());
            // Property names of this anonymous object become the JSON field names of the manifest
            // schema. With no candidates, the first and last times fall back to default(DateTime).
            var manifest = new
            {
                schema = Schema,
                createdUtc = (now != null ? now() : DateTime.Now).ToUniversalTime().ToString("o"),
                assembly = new { product = "NEMESIS Shield", version = version ?? "n/a" },
                alert = new {
                    id = alert.Id,
                    severity = alert.Severity.ToString(),
                    score = alert.Score,
                    firstUtc = alert.FirstTime.ToUniversalTime().ToString("o"),
                    lastUtc = alert.LastTime.ToUniversalTime().ToString("o"),
                    title = p.Scrub(alert.Title, 300),
                    reasons = alert.Reasons.Select(r => p.Scrub(r, 300))
                },
                collector = new { host = p.Scrub(Environment.MachineName, 60), os = Environment.OSVersion.VersionString },
                summary = new
                {
                    encryptedCandidates = encrypted.Count,
                    byExtension = encryptedByExt,
                    firstUtc = times.FirstOrDefault().ToString("o"),
                    lastUtc = times.LastOrDefault().ToString("o"),
                    maxFilesPerMinute = maxPerMinute,
                    ransomNotes = noteEntries.Count,
                    entropyMean = encrypted.Count == 0 ? 0 : Math.Round(encrypted.Average(c => c.Entropy), 3)
                },
                samples = sampleMeta,
                ransomNotes = noteEntries,
                excluded = exeMeta,
                scrubbing = new
                {
                    includesRealNames = false,
                    includesOriginalFiles = opts.IncludeOriginals,
                    namesPseudonymized = true,
                    scrubbedFields = "Benutzer-, Rechner- und Domänennamen, Adressen und Schlüssel in Ereignissen und Texten",
                    createdLocally = true,
                },
                limits = new { maxSamples = opts.MaxSamples, maxFileBytes = opts.MaxFileBytes, maxTotalBytes = opts.MaxTotalBytes }
            };
            // The manifest is written after the samples and notes so it can describe them.
            AddText(zip, "manifest.json", JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
            // Only sample and note entries are listed, not originals or the generated text files.
            AddText(zip, "hashes.sha256", string.Join("\n", hashLines) + "\n");
            // encryptionDetectedInNames needs a strict majority under integer division. Example:
            // with five candidates, 5/2 is 2, so three are needed. The dynamic casts read the
            // fields back from the anonymous note entries. magicPrefix groups candidates by their
            // first four header bytes, which are eight hex characters.
            AddText(zip, "iocs.json", JsonSerializer.Serialize(new
            {
                schema = "secevidence-iocs/1",
                extensions = encryptedByExt.Keys,
                encryptionDetectedInNames = encrypted.Count(HasKnownInnerExt) > encrypted.Count / 2,
                ransomNoteFilenames = noteEntries.Select(x => ((dynamic)x).originalFileName),
                ransomNoteSha256 = noteEntries.Select(x => ((dynamic)x).sha256),
                magicPrefix = encrypted.GroupBy(c => c.Magic.Length >= 8 ? c.Magic[..8] : c.Magic).ToDictionary(g => g.Key, g => g.Count()),
                entropyMean = manifest.summary.entropyMean,
                maxFilesPerMinute = maxPerMinute,
            }, new JsonSerializerOptions { WriteIndented = true }));
            if (opts.IncludeEvents)
            {
                // Takes up to 500 recent events inside the window, scrubs the message, the detail
                // and the host name, and writes one JSON object per line.
                var lines = events.Recent(500).Where(e => e.Time >= since).OrderBy(e => e.Time)
                    .Select(e => new SecurityEvent(e.Time, e.Level, e.Source, p.Scrub(e.Message, 300), e.Detail == null ? null : p.Scrub(e.Detail, 400), e.EventId))
                    .Select(e => ExportedEvent.From(e, p.Scrub(Environment.MachineName, 60), version ?? "n/a").ToJsonLine());
                AddText(zip, "events.jsonl", string.Join("\n", lines) + "\n");
            }
            // The readme is always added, and its contents list reflects the chosen options.
            AddText(zip, "README.txt", Readme(opts));
        }
        // The whole finished ZIP is read into memory once to compute the package hash that is
        // logged and returned.
        string packageSha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zipPath))).ToLowerInvariant();
        events.Write(EventLevel.Info, "Reaktion", $"Beweispaket erstellt: {sampleMeta.Count} Stichproben, {noteEntries.Count} Notiz(en)",
            zipPath + " | SHA-256 " + packageSha + " | lokal, nichts gesendet");
        // total is the byte budget used by the selected samples, including any that later failed
        // to read.
        return new EvidenceResult(zipPath, packageSha, sampleMeta.Count, noteEntries.Count, exeMeta.Count, encrypted.Count, total, warnings);
    }
    /// <summary>Finds an unencrypted pair (Known-Plaintext) for an encrypted file.</summary>
    private bool TryPair(string encryptedPath, out (string Rel, string Sha256, long Size, string SourcePath) orig)
    {
        // Looks in the last clean backup for the same path without its final extension, or for a
        // file in the same folder with the same extension-less name. Example: plan.xlsx.locked
        // matches plan.xlsx by the first rule, and plan.locked matches plan.xlsx by the second.
        orig = default;
        var guess = Path.Combine(Path.GetDirectoryName(encryptedPath)!, Path.GetFileNameWithoutExtension(encryptedPath));
        var match = backup!.FindInLastClean(full => string.Equals(full, guess, StringComparison.OrdinalIgnoreCase)
            || (string.Equals(Path.GetDirectoryName(full), Path.GetDirectoryName(encryptedPath), StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetFileNameWithoutExtension(full), Path.GetFileNameWithoutExtension(encryptedPath), StringComparison.OrdinalIgnoreCase)));
        // FindInLastClean yields a nullable tuple, and no match means no pairing.
        if (match is not { } m) return false;
        orig = m;
        return true;
    }
    /// <summary>
    /// Digits become 9, upper-case letters A, lower-case letters a, and every other character stays
    /// as it is.
    /// </summary>
    private static string Shape(string s) => new(s.Select(ch => char.IsDigit(ch) ? '9' : char.IsLetter(ch) ? (char.IsUpper(ch) ? 'A' : 'a') : ch).ToArray());
    /// <summary>
    /// Returns the part of the name after the first known document extension that is followed by a
    /// dot. Example: a.docx.id-7.locked gives .id-7.locked. Longer extensions are tried first, and
    /// without any match the last extension is returned.
    /// </summary>
    private static string Suffix(string path)
    {
        var name = Path.GetFileName(path);
        foreach (var ext in KnownDocs.OrderByDescending(x => x.Length))
        {
            int i = name.IndexOf(ext + ".", StringComparison.OrdinalIgnoreCase);
            if (i >= 0) return name[(i + ext.Length)..];
        }
        return Path.GetExtension(name);
    }
    /// <summary>
    /// Yields the last three or fewer dot-separated parts after the first one, with unusual
    /// characters replaced by underscores. Example: a.b.c.d.e gives .c, .d, .e, and a name without
    /// a dot yields nothing.
    /// </summary>
    private static IEnumerable<string> ExtChain(string path)
    {
        var parts = Path.GetFileName(path).Split('.');
        if (parts.Length <= 1) yield break;
        foreach (var p in parts.Skip(1).TakeLast(3)) yield return "." + Regex.Replace(p, @"[^A-Za-z0-9_\-]", "_");
    }
    /// <summary>
    /// Returns the Shannon entropy in bits per byte (0 to 8) of up to the first 64 KiB, plus the
    /// hex of up to 16 header bytes. Empty or unreadable files give (0, ""), which never passes the
    /// entropy test.
    /// </summary>
    private static (double Entropy, string Magic) Probe(string path, long len)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // The buffer is sized from the length seen at scan time, and a single Read may fill
            // less of it.
            var buf = new byte[Math.Min(65536, Math.Max(0, len))];
            int n = fs.Read(buf, 0, buf.Length);
            if (n == 0) return (0, "");
            var f = new int[256];
            for (int i = 0; i < n; i++) f[buf[i]]++;
            double ent = 0;
            foreach (var c in f) if (c > 0) { double p = (double)c / n; ent -= p * Math.Log2(p); }
            return (ent, Convert.ToHexString(buf, 0, Math.Min(16, n)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return (0, ""); }
    }
    /// <summary>
    /// The same entropy formula applied to a span. Example: 256 distinct bytes once each give 8.0,
    /// and a run of a single byte value gives 0.
    /// </summary>
    public static double Entropy(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0) return 0;
        Span<int> freq = stackalloc int[256];
        foreach (var b in data) freq[b]++;
        double e = 0;
        foreach (var c in freq) if (c > 0) { double p = (double)c / data.Length; e -= p * Math.Log2(p); }
        return e;
    }
    /// <summary>
    /// Reads the whole source so fileHash covers the full file, but writes and hashes only the
    /// first max bytes. Example: with max 1 MiB and a 3 MiB file, taken is 1 MiB and Truncated is
    /// true. An open failure throws before any entry is created.
    /// </summary>
    private static (string Hash, string FileHash, bool Truncated, long Taken) AddFile(ZipArchive zip, string entryName, string path, long max)
    {
        using var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var dst = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open();
        using var entryHash = SHA256.Create();
        using var fileHash = SHA256.Create();
        var buf = new byte[81920];
        long taken = 0, size = 0;
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            fileHash.TransformBlock(buf, 0, n, null, 0);
            size += n;
            // Clamps to the remaining allowance. Once max is reached, take is 0 and the loop only
            // keeps hashing.
            int take = (int)Math.Min(n, Math.Max(0, max - taken));
            if (take > 0) { dst.Write(buf, 0, take); entryHash.TransformBlock(buf, 0, take, null, 0); taken += take; }
        }
        // Empty final blocks complete both hashes so their Hash values can be read.
        entryHash.TransformFinalBlock([], 0, 0); fileHash.TransformFinalBlock([], 0, 0);
        return (Convert.ToHexString(entryHash.Hash!).ToLowerInvariant(), Convert.ToHexString(fileHash.Hash!).ToLowerInvariant(), size > taken, taken);
    }
    private static void AddText(ZipArchive zip, string name, string text)
    {
        // UTF-8 without a byte order mark, so sha256sum and JSON readers see plain text.
        using var w = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        w.Write(text);
    }
    private static string SafeHash(string p)
    {
        // Hashes the full file and returns an empty string when it cannot be read.
        try { using var fs = File.OpenRead(p); return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }
    private static string Unique(string path)
    {
        // Example: x.zip is taken, so x (1).zip is tried, then x (2).zip, and so on.
        if (!File.Exists(path)) return path;
        for (int i = 1; ; i++)
        {
            var p = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + $" ({i}).zip");
            if (!File.Exists(p)) return p;
        }
    }
    /// <summary>
    /// Walks depth-first with an explicit stack and yields files lazily. System items and reparse
    /// points are skipped, so junctions and symbolic links are not followed. A folder that fails to
    /// list yields nothing and is not descended into.
    /// </summary>
    private static IEnumerable<string> EnumerateSafe(string root)
    {
        var stack = new Stack<string>(); stack.Push(root);
        var opts = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
        while (stack.Count > 0)
        {
            string dir = stack.Pop(); string[] files = [], dirs = [];
            try { files = Directory.GetFiles(dir, "*", opts); dirs = Directory.GetDirectories(dir, "*", opts); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            foreach (var d in dirs) stack.Push(d);
            foreach (var f in files) yield return f;
        }
    }
    private static bool HasKnownInnerExt(Cand c)
    {
        // Takes the second-to-last extension. Example: budget.xlsx.enc gives .xlsx, while
        // budget.xlsx gives an empty string and fails.
        var guess = Path.GetExtension(Path.GetFileNameWithoutExtension(c.Path)).ToLowerInvariant();
        return c.Ext.Length > 0 && KnownDocs.Contains(guess);
    }

    // Small files need less entropy to count as encrypted
    private static bool ProbablyEncrypted(Cand c)
    {
        // Files under 64 bytes never count. Files under 4096 bytes need 5.5 bits and larger ones
        // need 7.0. A file of n bytes can reach at most log2(n) bits, so 64 bytes cap out at 6.
        return c.Size >= 64 && c.Entropy >= (c.Size >= 4096 ? 7.0 : 5.5);
    }
    /// <summary>
    /// Written into the manifest and the readme.
    /// </summary>
    public const string Schema = "secevidence/1";
    /// <summary>
    /// Added to the warnings at most once per package.
    /// </summary>
    private const string CountWarning = "Sehr viele Dateien: die Suche wurde bei 60.000 Dateien beendet.";
    /// <summary>
    /// Added at most once, even when several samples are dropped.
    /// </summary>
    private const string SizeWarning = "Gesamtgröße begrenzt: nicht alle Stichproben konnten aufgenommen werden.";
    /// <summary>
    /// Sizes and timestamps as seen in the first pass, with times in UTC, the extension
    /// lower-cased, Magic as header hex, and Exe as set from the header and the extension.
    /// </summary>
    private sealed record Cand(string Path, long Size, DateTime Created, DateTime Modified, string Ext, double Entropy, string Magic, bool Exe);
    /// <summary>
    /// Bilingual readme. The events and originals lines change with IncludeEvents and
    /// IncludeOriginals.
    /// </summary>
    private static string Readme(EvidenceOptions o) => $"""
NEMESIS Shield – Beweispaket (Schema {Schema}) / Evidence package

DEUTSCH
Dieses Paket wurde lokal auf dem betroffenen Rechner erstellt und enthält Material zur Analyse einer Verschlüsselungs-Schadsoftware (Ransomware).
Es wurde nichts gesendet; die Weitergabe liegt allein bei der Person, die das Paket erstellt hat.

Inhalt
  manifest.json      Beschreibung aller Dateien: Prüfsummen (SHA-256), Größe, Zeiten (UTC), Entropie (0-8 Bit/Byte), Dateikopf (hex), Endungen, ggf. Original-Zuordnung
  hashes.sha256      Prüfsummen im Format von "sha256sum -c hashes.sha256"
  iocs.json          Zusammenfassung typischer Merkmale (Endungen, Notiz-Namen und -Hashes, Magic-Präfixe, Entropie, Rate)
  samples/           Stichproben verschlüsselter Dateien (unverändert; große Dateien gekürzt, vollständiger Hash im Manifest)
  ransom-notes/      Lösegeld-Notizen im Originaltext (können Opfer-Kennungen oder Kontaktdaten der Angreifer enthalten)
  events.jsonl       Ereignisse im Zeitraum, bereinigt (Schema secevent/1){(o.IncludeEvents ? "" : " – nicht enthalten")}
  originals/         {(o.IncludeOriginals ? "Unverschlüsselte Originale aus der Sicherung (Known-Plaintext). ENTHÄLT PERSÖNLICHE DATEN." : "nicht enthalten (Standard)")}

Hinweise
  - Das Paket enthält KEINE ausführbaren Dateien (nur deren Prüfsumme im Manifest unter "excluded").
  - Dateinamen sind durch Nummern ersetzt, Endungen bleiben erhalten. Benutzer-, Rechner- und Domänennamen sind in Texten bereinigt.
  - Entropie nahe 8 deutet auf Verschlüsselung oder Kompression hin. Die Auswahl der Stichproben ist heuristisch.
  - Prüfen Sie die Prüfsummen vor der Verarbeitung. Verarbeiten Sie die Dateien in einer isolierten Analyseumgebung.

ENGLISH
This package was created locally on the affected machine and contains material for analysing file-encrypting malware (ransomware).
Nothing was uploaded; sharing is solely up to the person who created it.
manifest.json describes every file (SHA-256, size, UTC times, entropy 0-8 bits/byte, file header in hex, extensions, optional original pairing); hashes.sha256 works with "sha256sum -c";
iocs.json summarises indicators; samples/ holds encrypted file samples (unmodified, large files truncated, full hash in the manifest); ransom-notes/ holds ransom notes verbatim;
events.jsonl holds scrubbed events (schema secevent/1). The package contains no executables (hash only under "excluded"). File names are replaced by numbers, extensions are kept.
Handle in an isolated analysis environment and verify hashes first.
""";
}
