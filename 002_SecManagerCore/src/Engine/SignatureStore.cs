/*
 * Holds the hash signatures and the PatternStore the scan engine uses, both rebuilt by Load from
 * the databases in one directory. Load takes each database file from SeccavDownloader, reads its
 * lines through CvdReader and routes every line by the extension of the inner file it came from:
 * hashes go into the dictionary, everything else into a new PatternStore. The new PatternStore
 * replaces the old one only after every database has been read. Lookup answers hash queries and
 * can also check the file size.
 */
namespace SecManager.Core.Engine;

/// <summary>
/// Imports ClamAV-style signature databases: hash signatures
/// (*.hdb / *.hsb = hash:size:name) and, via PatternStore, content patterns
/// (*.ndb / *.ldb), section hashes (*.mdb / *.msb) and false-positive lists
/// (*.fp / *.sfp).
/// </summary>
public sealed class SignatureStore
{
    public static string DefaultDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SecManager", "signatures");

    /// <summary>
    /// Keyed by lowercase hex hash; a size of -1 matches any file length.
    /// </summary>
    private readonly Dictionary<string, (long size, string name)> _hashes = new(StringComparer.Ordinal);
    private readonly List<string> _sources = new();
    private PatternStore _patterns = new();

    /// <summary>
    /// When false, only .hdb and .hsb lines are read and the pattern store stays empty.
    /// </summary>
    public bool AllowExtended { get; set; } = true;

    public int Count => _hashes.Count;
    public PatternStore Patterns => _patterns;
    public int PatternCount => _patterns.NdbCount + _patterns.LdbCount + _patterns.SectionCount;
    public IReadOnlyList<string> Sources => _sources;
    public DateTime? Newest { get; private set; }
    public bool Loaded { get; private set; }

    private static readonly HashSet<string> Exts = new()
        { ".hdb", ".hsb", ".mdb", ".msb", ".ndb", ".ldb", ".fp", ".sfp" };

    /// <summary>Lädt main und daily (.cld vor .cvd) aus <paramref name="dir"/> und ersetzt, was
    /// vorher geladen war. Wirft nur IOException oder InvalidDataException.</summary>
    public void Load(string dir)
    {
        // Hashes are cleared at once, but patterns switch only at the end, so when a database
        // throws the hash set is partial while the old patterns remain.
        _hashes.Clear();
        _sources.Clear();
        var patterns = new PatternStore();
        var exts = AllowExtended ? Exts : new HashSet<string> { ".hdb", ".hsb" };
        DateTime? newest = null;
        foreach (var db in Antivirus.SeccavDownloader.Databases)
        {
            var file = Antivirus.SeccavDownloader.DbFile(dir, db);
            // A database missing from the directory is skipped.
            if (file is null) continue;
            try
            {
                var h = Antivirus.CvdReader.ReadHeader(file);
                foreach (var (name, line) in Antivirus.CvdReader.ReadLines(file, exts))
                    Route(_hashes, patterns, Path.GetExtension(name).ToLowerInvariant(), line.Trim());
                // Newest becomes the latest build time among the loaded databases, which IsStale
                // checks.
                if (newest is null || h.BuildTime > newest) newest = h.BuildTime;
                _sources.Add(file);
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
            {
                // Parse errors are rewrapped with the database's file name.
                throw new InvalidDataException(Path.GetFileName(file) + ": " + ex.Message, ex);
            }
        }
        // Ohne Freeze findet die Mustersuche nichts.
        patterns.Freeze();
        _patterns = patterns;
        Newest = newest;
        Loaded = true;
    }

    private static void Route(Dictionary<string, (long, string)> hashes, PatternStore p, string ext, string line)
    {
        // Empty lines and # comments are ignored, and unknown extensions fall through the switch.
        if (line.Length == 0 || line[0] == '#')
        {
            return;
        }
        switch (ext)
        {
            case ".hdb" or ".hsb":
                Add(hashes, line);
                break;
            case ".ndb":
                p.AddNdb(line);
                break;
            case ".ldb":
                p.AddLdb(line);
                break;
            case ".mdb":
                p.AddSection(line, "mdb");
                break;
            case ".msb":
                p.AddSection(line, "msb");
                break;
            case ".fp":
                p.AddFalsePositive(line, "fp");
                break;
            case ".sfp":
                p.AddFalsePositive(line, "sfp");
                break;
        }
    }

    public void Add(string line) => Add(_hashes, line);

    private static void Add(Dictionary<string, (long, string)> target, string line)
    {
        // Expects hash:size:name, where a size of * matches any length; fewer than three fields or
        // a size that is not a number drops the line.
        var parts = line.Split(':');
        if (parts.Length < 3)
        {
            return;
        }
        long size = -1;
        if (parts[1] != "*" && !long.TryParse(parts[1], out size))
        {
            return;
        }
        var h = parts[0].Trim().ToLowerInvariant();
        // Only MD5, SHA-1 and SHA-256 hex lengths are kept; the first entry for a hash wins.
        if (h.Length is 32 or 40 or 64)
        {
            target.TryAdd(h, (size, parts[2]));
        }
    }

    public string? Lookup(string hash, long length)
    {
        // The hash must be lowercase hex, as BuildContext produces it.
        if (!_hashes.TryGetValue(hash, out var hit))
        {
            return null;
        }
        // A size mismatch counts as no hit.
        return hit.size >= 0 && hit.size != length ? null : hit.name;
    }

    /// <summary>
    /// True when nothing was loaded or the newest database is more than maxDays older than
    /// DateTime.Now.
    /// </summary>
    public bool IsStale(int maxDays = 14) =>
        Newest == null || (DateTime.Now - Newest.Value).TotalDays > maxDays;
}
