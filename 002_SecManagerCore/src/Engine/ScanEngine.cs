/*
 * Scans files and directory trees without running them and returns a report of verdicts, the
 * number of files scanned and the items skipped. Scan walks each root, runs ScanFile on its files
 * in parallel and merges each file's results under one lock. ScanFile hashes the file once in
 * BuildContext, looks inside ZIP-based containers through ScanZip and hands everything to
 * Evaluate. Evaluate runs the detectors, applies the signature store's whitelist and the
 * Authenticode softening, and turns the summed scores into Clean, Suspicious or Malicious.
 * Oversized, nested, encrypted or unreadable items are listed as skipped rather than treated as
 * clean.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;

namespace SecManager.Core.Engine;

/// <summary>
/// On-demand file scan: signature hashes, static heuristics,
/// archive inspection and Authenticode whitelisting. Static analysis only -
/// files are never executed.
/// </summary>
public sealed class ScanEngine
{
    /// <summary>
    /// Files above 500 MB are skipped outright; the smaller limits below apply only to entries
    /// inside ZIP containers.
    /// </summary>
    public const long MaxFileBytes = 500L * 1024 * 1024;
    private const long MaxEntryBytes = 50L * 1024 * 1024;
    /// <summary>
    /// Cap on the total declared size of an archive's entries, beyond which later entries are
    /// skipped.
    /// </summary>
    private const long MaxArchiveBytes = 200L * 1024 * 1024;
    private const int MaxEntries = 500;
    /// <summary>
    /// 1 MiB: only this prefix of each file is kept in FileContext.Head for the detectors.
    /// </summary>
    private const int HeadBytes = 1 << 20;
    /// <summary>
    /// Extensions opened as ZIP archives; the Office Open XML and ODF types are ZIP containers.
    /// </summary>
    private static readonly HashSet<string> ZipLike = new()
        { ".zip", ".jar", ".docx", ".docm", ".xlsx", ".xlsm", ".pptx", ".pptm", ".odt", ".ods" };
    /// <summary>
    /// Entries with these extensions are listed as skipped, never unpacked.
    /// </summary>
    private static readonly HashSet<string> NestedArchives = new()
        { ".zip", ".7z", ".rar", ".cab", ".gz", ".tar" };
    private static readonly HashSet<string> MacroEnabled = new()
        { ".docm", ".xlsm", ".pptm" };
    /// <summary>
    /// Only these extensions are checked with Authenticode when a verdict is softened.
    /// </summary>
    private static readonly HashSet<string> SignedCheck = new()
        { ".exe", ".dll", ".scr", ".sys", ".msi", ".ocx" };

    private readonly List<IDetector> _detectors;
    public SignatureStore Signatures { get; } = new();

    /// <summary>
    /// The built-in detectors run first in this order, then any extra ones; HashDetector and
    /// ClamPatternDetector share the Signatures store, so LoadSignatures changes what they see.
    /// </summary>
    public ScanEngine(IEnumerable<IDetector>? extra = null)
    {
        _detectors = [new EicarDetector(), new HashDetector(Signatures),
                      new ClamPatternDetector(Signatures), new NameDetector(),
                      new ScriptDetector(), new PeDetector()];
        if (extra != null)
        {
            _detectors.AddRange(extra);
        }
    }

    /// <summary>
    /// Until this is called, the store stays empty.
    /// </summary>
    public void LoadSignatures(string? dir = null) => Signatures.Load(dir ?? SignatureStore.DefaultDir);

    public ScanReport Scan(IEnumerable<string> roots, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var findings = new List<FileVerdict>();
        var skipped = new List<string>();
        var count = 0;
        var gate = new object();
        // Reparse points such as symlinks and junctions are skipped, so the walk does not follow
        // link loops; directories that cannot be opened are passed over silently.
        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = true, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        foreach (var root in roots)
        {
            // A root may be a single file or a directory; a root that is neither goes to skipped.
            var files = File.Exists(root) ? [root] : (Directory.Exists(root)
                ? Directory.EnumerateFiles(root, "*", opts) : null);
            if (files == null)
            {
                lock (gate)
                {
                    skipped.Add(root + " (nicht gefunden)");
                }
                continue;
            }
            // Uses half the processor count, kept between 1 and 8; for example, 12 cores give 6
            // workers and 2 cores give 1.
            Parallel.ForEach(files,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 8),
                                      CancellationToken = ct },
                file =>
                {
                    // Cancellation is not recorded as skipped; it escapes the filtered catch, and
                    // Parallel.ForEach ends with OperationCanceledException to the caller.
                    ct.ThrowIfCancellationRequested();
                    // Each file collects its skipped entries on its own; they join the shared list
                    // under the lock.
                    var own = new List<string>();
                    try
                    {
                        progress?.Report(file);
                        // scanned stays false when the file was skipped for size, so count
                        // includes only files that were hashed.
                        var verdicts = ScanFile(file, own, ct, out var scanned);
                        lock (gate)
                        {
                            if (scanned)
                            {
                                count++;
                            }
                            findings.AddRange(verdicts);
                            skipped.AddRange(own);
                        }
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        // Any other error on one file is recorded with its exception type name and
                        // does not stop the other files; entries the file had already skipped are
                        // kept.
                        lock (gate)
                        {
                            skipped.AddRange(own);
                            skipped.Add(file + $" ({e.GetType().Name})");
                        }
                    }
                });
        }
        // The report also carries how many hash signatures were loaded.
        return new ScanReport(findings, count, skipped, Signatures.Count);
    }

    /// <summary>
    /// Returns the container's own verdict first, then the verdicts of flagged ZIP entries; the
    /// list is empty when everything is clean.
    /// </summary>
    public List<FileVerdict> ScanFile(string path, List<string> skipped, CancellationToken ct, out bool scanned)
    {
        var findings = new List<FileVerdict>();
        scanned = false;
        // The size is checked before the file is opened, so oversized files are never read.
        var len = new FileInfo(path).Length;
        if (len > MaxFileBytes)
        {
            skipped.Add(path + " (über 500 MB)");
            return findings;
        }
        // FileShare.ReadWrite and Delete let the scan open files that other processes hold open
        // for writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                                      81920, FileOptions.SequentialScan);
        // fs doubles as the context stream, so it must stay open until the
        // whole verdict is built.
        var ctx = BuildContext(fs, path, len, path);
        var extra = new List<Detection>();
        // ScanZip puts container-level hits such as VBA macros into extra, which Evaluate combines
        // with the file's own detections, and adds entry verdicts directly to findings.
        if (ZipLike.Contains(ctx.Extension))
        {
            fs.Position = 0;
            ScanZip(fs, path, ctx.Extension, extra, findings, skipped, ct);
        }
        var verdict = Evaluate(ctx, extra);
        // A non-null Incomplete reason is listed as skipped, although the file still counts as
        // scanned.
        if (ctx.Incomplete != null)
        {
            skipped.Add(path + " (" + ctx.Incomplete + ")");
        }
        if (verdict.Verdict != Verdict.Clean)
        {
            findings.Insert(0, verdict);
        }
        scanned = true;
        return findings;
    }

    private void ScanZip(Stream fs, string path, string ext, List<Detection> extra, List<FileVerdict> findings,
                         List<string> skipped, CancellationToken ct)
    {
        try
        {
            // leaveOpen keeps fs usable for Evaluate after the archive is disposed.
            using var zip = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: true);
            long total = 0;
            var scanned = 0;
            foreach (var e in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // Directory entries end with a slash and do not count toward MaxEntries.
                if (e.FullName.EndsWith('/'))
                {
                    continue;
                }
                // The 501st file entry stops the loop, and the rest is reported with a single
                // line.
                if (++scanned > MaxEntries)
                {
                    skipped.Add($"{path} (mehr als {MaxEntries} Archiveinträge, Rest nicht geprüft)");
                    break;
                }
                var virt = path + "!" + e.FullName;
                var entryExt = Path.GetExtension(e.FullName).ToLowerInvariant();
                // Office/ODF: VBA presence is a finding no matter what.
                if (e.FullName.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase))
                {
                    // Runs before the nested-archive and size checks, so a vbaProject.bin counts
                    // even when it is skipped; macros score 15 in .docm, .xlsm and .pptm and 45 in
                    // any other ZIP-like type.
                    extra.Add(MacroEnabled.Contains(ext)
                        ? new Detection("Office", "Enthält VBA-Makros (Makro-Dokument)", 15, false)
                        : new Detection("Office", "Enthält VBA-Makros, obwohl der Dateityp keine vorsieht", 45, false));
                }
                // Checked before the size limits, so nested archives are never read.
                if (NestedArchives.Contains(entryExt))
                {
                    skipped.Add(virt + " (verschachteltes Archiv nicht geprüft)");
                    continue;
                }
                // Uses the declared uncompressed size, and total grows only for entries under 50
                // MB; for example, five 45 MB entries reach 225 MB at the fifth, which is skipped,
                // and because total never shrinks every later entry is skipped too.
                if (e.Length > MaxEntryBytes || (total += e.Length) > MaxArchiveBytes)
                {
                    skipped.Add(virt + " (zu groß für die Archivprüfung)");
                    continue;
                }
                try
                {
                    using var ms = new MemoryStream();
                    using var es = e.Open();
                    var buf = new byte[81920];
                    int n;
                    while ((n = es.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Enforces the 50 MB cap on the bytes actually read, since the declared
                        // length may be smaller than the data.
                        if (ms.Length + n > MaxEntryBytes)
                        {
                            throw new InvalidDataException("Eintrag größer als angegeben");
                        }
                        ms.Write(buf, 0, n);
                    }
                    // Entries get no disk path, so the Authenticode softening in Evaluate never
                    // applies to them, and they receive no extra detections.
                    var child = BuildContext(ms, virt, ms.Length, diskPath: null);
                    var v = Evaluate(child, []);
                    if (v.Verdict != Verdict.Clean)
                    {
                        findings.Add(v);
                    }
                }
                catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException)
                {
                    // encrypted or corrupt entry: count it as a gap, not as clean
                    skipped.Add(virt + " (nicht lesbar/verschlüsselt: " + ex.Message + ")");
                }
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            // When the stream cannot be read as a ZIP, only this note is added; ScanFile still
            // evaluates the file itself.
            skipped.Add(path + " (Archiv nicht lesbar: " + ex.Message + ")");
        }
    }

    /// <summary>
    /// Reads the stream once, feeding MD5, SHA-1 and SHA-256 together while copying the first
    /// HeadBytes into Head; for example, a 3 MB file is hashed in full but keeps 1,048,576 bytes of
    /// head.
    /// </summary>
    private static FileContext BuildContext(Stream s, string name, long length, string? diskPath)
    {
        s.Position = 0;
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var head = new MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0)
        {
            md5.AppendData(buf, 0, n);
            sha1.AppendData(buf, 0, n);
            sha256.AppendData(buf, 0, n);
            if (head.Length < HeadBytes)
            {
                // Copies only what still fits; for example, with 1,000,000 bytes held and 81,920
                // read, 48,576 are written.
                head.Write(buf, 0, (int)Math.Min(n, HeadBytes - head.Length));
            }
        }
        // Rewinds so the detectors can read the stream from the start.
        s.Position = 0;
        // Hashes are lowercase hex to match the keys SignatureStore stores.
        return new FileContext
        {
            Name = name, Length = length, Stream = s, Head = head.ToArray(), DiskPath = diskPath,
            Md5 = Convert.ToHexString(md5.GetHashAndReset()).ToLowerInvariant(),
            Sha1 = Convert.ToHexString(sha1.GetHashAndReset()).ToLowerInvariant(),
            Sha256 = Convert.ToHexString(sha256.GetHashAndReset()).ToLowerInvariant()
        };
    }

    private FileVerdict Evaluate(FileContext ctx, List<Detection> extra)
    {
        // Every detector sees the same context; extra holds the container detections from ScanZip.
        var dets = _detectors.SelectMany(d => d.Inspect(ctx)).Concat(extra).ToList();
        // The local whitelist clears all signature and pattern hits for a
        // file once one of them is definitive.
        if (dets.Any(d => d.Definitive && d.Detector is "Signatur" or "Muster")
            && Signatures.Patterns.IsWhitelisted(ctx))
        {
            // The whitelist is consulted only when a Signatur or Muster hit is definitive, and
            // then it removes all of them, definitive or not.
            dets.RemoveAll(d => d.Detector is "Signatur" or "Muster");
        }
        if (dets.Count == 0)
        {
            return new FileVerdict(ctx.Name, Verdict.Clean, 0, dets);
        }
        // Scores are summed and capped at 100.
        var score = Math.Min(100, dets.Sum(d => d.Score));
        var definitive = dets.Any(d => d.Definitive);
        // If only pattern hits are definitive and the binary carries a valid
        // signature, downgrade them to a suspicion instead of a conviction.
        if (definitive
            && dets.Where(d => d.Definitive).All(d => d.Detector == "Muster")
            && ctx.DiskPath != null && SignedCheck.Contains(ctx.Extension) && Authenticode.IsTrusted(ctx.DiskPath))
        {
            // For example, a definitive Muster hit becomes a 45-point suspicion; other hits keep
            // their scores, and the new sum, capped at 100, is used.
            dets = dets.Select(d => d.Detector != "Muster" ? d
                : d with { Definitive = false, Score = 45, Name = d.Name + " (gültige digitale Signatur – vermutlich Fehlalarm)" })
                .ToList();
            return new FileVerdict(ctx.Name, Verdict.Suspicious, Math.Min(100, dets.Sum(d => d.Score)), dets);
        }
        // A validly signed binary without definitive hits and a score of at least 20 loses 30
        // points, floored at 0; for example, 55 drops to 25 and the file becomes Clean.
        if (!definitive && score >= 20 && ctx.DiskPath != null && SignedCheck.Contains(ctx.Extension)
            && Authenticode.IsTrusted(ctx.DiskPath))
        {
            dets.Add(new Detection("Signatur", "Gültige digitale Signatur (senkt den Verdacht)", -30, false));
            score = Math.Max(0, score - 30);
        }
        // Any definitive hit that is left means Malicious; otherwise a score of 40 or more means
        // Suspicious.
        var verdict = definitive ? Verdict.Malicious : (score >= 40 ? Verdict.Suspicious : Verdict.Clean);
        return new FileVerdict(ctx.Name, verdict, score, dets);
    }
}
