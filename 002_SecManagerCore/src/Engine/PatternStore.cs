/*
 * Collects scan patterns from signature database lines and matches them against an in-memory file
 * buffer. The Add methods each parse one line into pattern entries, logical-signature records,
 * section-hash keys or false-positive hashes, and count every accepted or skipped line per kind.
 * Freeze must follow the last Add, because it splits entries into fixed-offset lists and
 * per-target floating lists that Inspect reads. Inspect checks PE section hashes, then
 * fixed-offset patterns, then floating patterns through a lazily built 4-byte index with a Bloom
 * filter, and finally the conditions of logical signatures, whose sub-signature hit counts are
 * gathered during the scans. Case-insensitive patterns are matched against a per-thread lowercase
 * copy of the buffer.
 */
using System.Security.Cryptography;
using System.Text;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SecManager.Core.Engine;

/// <summary>
/// Muster, geladen aus VDB-Dateien: Hexsignaturen (.ndb/.ldb) und Hashlisten.
/// </summary>
public sealed class PatternStore
{
    /// <summary>
    /// 67108864 is 64 × 1024 × 1024 bytes, i.e. 64 MiB.
    /// </summary>
    public const int MaxScanBytes = 67108864;
    /// <summary>
    /// Time budget per Inspect call; it becomes a Stopwatch deadline and is quoted in the
    /// incomplete-scan message.
    /// </summary>
    public const int MaxFileSeconds = 15;

    /// <summary>
    /// GetValueOrDefault yields (0, 0) when no line of that kind has been seen yet, so these counts
    /// start at zero.
    /// </summary>
    public int NdbCount => _cov.GetValueOrDefault("ndb").OkCount;
    public int LdbCount => _cov.GetValueOrDefault("ldb").OkCount;
    /// <summary>
    /// Counts distinct hash keys, not list lines: a repeated key counts as accepted but is not
    /// stored again.
    /// </summary>
    public int SectionCount => _sections.Count;
    public int FalsePositiveCount => _fp.Count;

    /// <summary>True, sobald Freeze aufgerufen wurde; danach nur Lesen.</summary>
    public bool Frozen { get; private set; }

    /// <summary>
    /// One entry per kind, sorted by kind name; a kind with no skipped lines gets an empty reason
    /// table instead of null.
    /// </summary>
    public IReadOnlyList<SignatureCoverage> Coverage() =>
        _cov.OrderBy(k => k.Key).Select(k => new SignatureCoverage(
            k.Key, k.Value.OkCount, k.Value.SkippedCount,
            _why.GetValueOrDefault(k.Key) ?? new Dictionary<string, int>())).ToList();

    /// <summary>
    /// Tuples are values, so the counter pair is rebuilt and written back rather than incremented
    /// in place.
    /// </summary>
    private void Ok(string kind)
    {
        _cov[kind] = (_cov.GetValueOrDefault(kind).OkCount + 1, _cov.GetValueOrDefault(kind).SkippedCount);
    }

    /// <summary>
    /// Besides the skipped count, tallies how often each reason occurred per kind, creating the
    /// inner table on first use.
    /// </summary>
    private void Skip(string kind, string why)
    {
        _cov[kind] = (_cov.GetValueOrDefault(kind).OkCount, _cov.GetValueOrDefault(kind).SkippedCount + 1);
        if (!_why.TryGetValue(kind, out var m)) _why[kind] = m = new();
        m[why] = m.GetValueOrDefault(why) + 1;
    }

    /// <summary>
    /// All ndb patterns and ldb sub-signature patterns; Pos and Cand refer to entries by their
    /// index here, so entries are only appended.
    /// </summary>
    private readonly List<Entry> _entries = [];
    /// <summary>
    /// Logical signatures in load order; Entry.Ldb and the counts table in Inspect index into this
    /// list.
    /// </summary>
    private readonly List<LogicalSig> _ldb = [];
    // Hash+Größe → Offset des Namens im Puffer _names (Namen gesammelt statt je Eintrag ein String).
    private readonly Dictionary<SecKey, int> _sections = [];
    /// <summary>
    /// Length-prefixed UTF-8 names: one length byte followed by the bytes, addressed by the offset
    /// stored in _sections.
    /// </summary>
    private readonly MemoryStream _names = new();
    /// <summary>
    /// Ordinal set of lowercased hex hashes from .fp lists.
    /// </summary>
    private readonly HashSet<string> _fp = new(StringComparer.Ordinal);
    /// <summary>
    /// Accepted and skipped line counts keyed by kind, e.g. "ndb" or "ldb".
    /// </summary>
    private readonly Dictionary<string, (int OkCount, int SkippedCount)> _cov = new();
    private readonly Dictionary<string, Dictionary<string, int>> _why = new();
    /// <summary>
    /// Floating pattern indices per target, split into case-sensitive and case-insensitive lists;
    /// filled by Freeze and read by Combo.
    /// </summary>
    private readonly Dictionary<int, (List<int> Strict, List<int> Fold)> _idsByTarget = new();
    /// <summary>
    /// Thread-safe cache of built indices per target bit mask; the Lazy wrapper keeps concurrent
    /// callers from building the same mask twice.
    /// </summary>
    private readonly ConcurrentDictionary<int, Lazy<(Index Strict, Index Fold)>> _combos = new();
    /// <summary>
    /// Fixed-offset patterns per target, replaced wholesale by Freeze.
    /// </summary>
    private Dictionary<int, Pos[]> _positional = new();

    private sealed class Entry
    {
        public required HexPattern P;
        public required OffsetSpec Off;
        /// <summary>
        /// Target number from the line; Freeze groups by it and Inspect only scans targets whose
        /// type check passes.
        /// </summary>
        public required int Target;
        public required string Name;
        /// <summary>
        /// Set for ldb sub-signatures with the i modifier; such entries are matched against the
        /// lowercased buffer.
        /// </summary>
        public bool Fold;
        public int Ldb = -1;             // Index in _ldb (-1 bei .ndb)
        public int Sub = -1;             // Index der Teilsignatur in _ldb[Ldb].Subs
    }

    // Welche Hasharten in der Abschnittsliste vorkommen; nur diese werden je Abschnitt berechnet.
    private bool _hasMd5, _hasSha1, _hasSha256;

    /// <summary>Schlüssel: A/B = die ersten 16 Byte des Hashes, Size = Abschnittsgröße (uint.MaxValue: beliebig), Kind = 0 MD5/1 SHA1/2 SHA256.</summary>
    private readonly record struct SecKey(ulong A, ulong B, uint Size, byte Kind);

    /// <summary>
    /// Expects Name:Target:Offset:Hex; further fields are ignored. Any failure records a skip
    /// reason and returns without storing anything.
    /// </summary>
    public void AddNdb(string line)
    {
        var f = line.Split(':');
        if (f.Length < 4) { Skip("ndb", "Format"); return; }
        // Rejects non-numeric targets as well as numbers ClamTargets does not support.
        if (!int.TryParse(f[1], out var t) || !ClamTargets.Supported(t)) { Skip("ndb", "Ziel nicht unterstützt"); return; }
        var o = OffsetSpec.Parse(f[2]);
        if (o is null) { Skip("ndb", "Versatz nicht unterstützt"); return; }
        // The two false arguments are the flags AddLdb sets from the i and w modifiers, so ndb
        // patterns are neither case-folded nor wide.
        var p = HexPattern.Parse(f[3], out var err, false, false);
        if (p is null) { Skip("ndb", err ?? "Muster"); return; }
        // Fold and Ldb keep their defaults, marking a case-sensitive standalone pattern.
        _entries.Add(new Entry { P = p, Off = o, Target = t, Name = f[0] });
        Ok("ndb");
    }

    /// <summary>
    /// Either the whole signature with all its sub-signatures is stored, or nothing is and one skip
    /// is recorded.
    /// </summary>
    public void AddLdb(string line)
    {
        // Name;Zielangabe;Auswertung;Teil0;Teil1...   (Trennzeichen ';')
        var f = line.Split(';');
        // Needs at least name, target block, expression and one sub-signature.
        if (f.Length < 4) { Skip("ldb", "Format"); return; }
        var name = f[0];
        int target = -1;
        long minSize = -1, maxSize = -1;
        long minEp = -1, maxEp = -1;
        int minSec = -1, maxSec = -1;
        // The target block is comma-separated Key:Value pairs, e.g. "Target:1,FileSize:100-2000";
        // an unknown key rejects the whole line.
        foreach (var kv in f[1].Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var col = kv.IndexOf(':');
            if (col < 0) { Skip("ldb", "Zielblock"); return; }
            var k = kv[..col];
            var v = kv[(col + 1)..];
            switch (k)
            {
                // Accepted but not evaluated.
                case "Engine":
                    break;
                case "Target":
                    if (!int.TryParse(v, out target)) { Skip("ldb", "Zielblock"); return; }
                    break;
                case "FileSize":
                    if (!Range(v, out minSize, out maxSize)) { Skip("ldb", "Zielblock"); return; }
                    break;
                // Parsed as long, then narrowed to int.
                case "NumberOfSections":
                    if (!Range(v, out var a, out var b)) { Skip("ldb", "Zielblock"); return; }
                    minSec = (int)a; maxSec = (int)b;
                    break;
                case "EntryPoint":
                    if (!Range(v, out minEp, out maxEp)) { Skip("ldb", "Zielblock"); return; }
                    break;
                default:
                    Skip("ldb", "Zielangabe " + k);
                    return;
            }
        }
        // A Target key is required; without it target stays -1 and the line is skipped.
        if (target < 0 || !ClamTargets.Supported(target)) { Skip("ldb", "Ziel nicht unterstützt"); return; }
        // The expression is parsed with the number of sub-signatures, f.Length - 3, so it is
        // checked against how many exist.
        var root = LogicalSig.ParseExpression(f[2], f.Length - 3, out var eerr);
        if (root is null) { Skip("ldb", "Ausdruck: " + eerr); return; }
        // Teilsignaturen (Index = Sub-Nummer). Alle vor der Aufnahme prüfen: Wird eine Teilsignatur
        // verworfen, wird die ganze Signatur verworfen.
        var ldbIndex = _ldb.Count;
        // Collected here and appended only after every sub-signature has parsed, so an early
        // return leaves _entries untouched.
        var subs = new List<Entry>();
        // Field i holds sub-signature number i - 3, which becomes Entry.Sub and the slot in the
        // hit-count array.
        for (int i = 3; i < f.Length; i++)
        {
            var body = f[i];
            // Teilsignaturen mit PCRE oder Makros (${ und /) werden nicht unterstützt.
            if (body.Contains("${") || body.Contains('/')) { Skip("ldb", "Teilsignatur mit PCRE/Makro"); return; }
            // Modifiers follow "::" at the end of a sub-signature, e.g. "aabb::iw"; only a, i and
            // w are accepted.
            string mods = "";
            var mp = body.IndexOf("::", StringComparison.Ordinal);
            if (mp >= 0) { mods = body[(mp + 2)..]; body = body[..mp]; }
            if (mods.Any(c => c is not ('a' or 'i' or 'w'))) { Skip("ldb", "Modifikator " + new string(mods.Where(c => c is not ('a' or 'i' or 'w')).ToArray())); return; }
            // Without an offset prefix the sub-signature floats: kind '*' sends it to the index
            // rather than the fixed-offset lists.
            var off = new OffsetSpec('*', 0, 0, 0);
            var hex = body;
            // A colon at position 0 is not taken as an offset separator, so such a body is parsed
            // whole as hex.
            int ci = body.IndexOf(':');
            if (ci > 0)
            {
                var o = OffsetSpec.Parse(body[..ci]);
                if (o is null) { Skip("ldb", "Versatz nicht unterstützt"); return; }
                off = o;
                hex = body[(ci + 1)..];
            }
            // w alone yields only the wide form, w with a yields both forms, and no w yields only
            // the plain form.
            bool fold = mods.Contains('i');
            bool wideOnly = mods.Contains('w') && !mods.Contains('a');
            bool both = mods.Contains('w') && mods.Contains('a');
            // With both forms, two entries share one Sub number, so a hit on either form counts
            // for that sub-signature.
            if (!wideOnly || both)
            {
                var p = HexPattern.Parse(hex, out var serr, fold, false);
                if (p is null) { Skip("ldb", "Teilsignatur: " + serr); return; }
                subs.Add(new Entry { P = p, Off = off, Target = target, Name = name, Ldb = ldbIndex, Sub = i - 3, Fold = fold });
            }
            if (wideOnly || both)
            {
                var p = HexPattern.Parse(hex, out var serr, fold, true);
                if (p is null) { Skip("ldb", "Teilsignatur: " + serr); return; }
                subs.Add(new Entry { P = p, Off = off, Target = target, Name = name, Ldb = ldbIndex, Sub = i - 3, Fold = fold });
            }
        }
        // Stored at ldbIndex, captured before the loop; nothing appends to _ldb in between, so the
        // entries' Ldb values point here.
        _ldb.Add(new LogicalSig { Name = name, Target = target, MinSize = minSize, MaxSize = maxSize,
            MinSections = minSec, MaxSections = maxSec, MinEp = minEp, MaxEp = maxEp, SubCount = f.Length - 3, Root = root });
        _entries.AddRange(subs);
        Ok("ldb");
    }

    /// <summary>"n" oder "n-m", ohne Vorzeichen, kulturunabhängig.</summary>
    private static bool Range(string v, out long lo, out long hi)
    {
        lo = hi = -1;
        // NumberStyles.None rejects signs and whitespace, so "-5" and "5-" fail on their empty
        // side; "100-200" gives lo 100, hi 200, and "7" gives 7 for both.
        int dash = v.IndexOf('-');
        if (dash < 0) { if (long.TryParse(v, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out lo)) { hi = lo; return true; } return false; }
        return long.TryParse(v[..dash], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out lo)
            && long.TryParse(v[(dash + 1)..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out hi);
    }

    /// <summary>Eine Zeile Größe:Hash:Name einer Abschnitts-Hashliste. Größe "*" gilt für jede Abschnittsgröße.</summary>
    public void AddSection(string line, string kind)
    {
        // Expects Size:Hash:Name; further fields are ignored.
        var f = line.Split(':');
        if (f.Length < 3) { Skip(kind, "Format"); return; }
        long size = -1;
        // "*" leaves size at -1, which becomes the wildcard size below.
        if (f[0] != "*" && !long.TryParse(f[0], out size)) { Skip(kind, "Format"); return; }
        var h = f[1].Trim().ToLowerInvariant();
        // 32, 40 and 64 hex digits are the lengths of MD5, SHA1 and SHA256 hashes; the length also
        // selects Kind.
        if ((h.Length != 32 && h.Length != 40 && h.Length != 64) || !h.All(Uri.IsHexDigit)) { Skip(kind, "Hash"); return; }
        // "*" heißt: der Abschnitt darf jede Größe haben.
        var hashBytes = Convert.FromHexString(h[..32]);
        // Only the first 32 hex digits, 16 bytes, go into the key; Kind keeps algorithms apart.
        // Real sizes are capped at uint.MaxValue - 1, so they never equal the wildcard
        // uint.MaxValue.
        var k = new SecKey(BitConverter.ToUInt64(hashBytes, 0), BitConverter.ToUInt64(hashBytes, 8),
            size < 0 ? uint.MaxValue : (uint)Math.Min(size, uint.MaxValue - 1),
            (byte)(h.Length == 32 ? 0 : h.Length == 40 ? 1 : 2));
        // A repeated key keeps the first name but still counts as accepted.
        if (_sections.ContainsKey(k)) { Ok(kind); return; }   // doppelter Listeneintrag: erster gewinnt
        // Names are cut to 120 characters before encoding; the prefix written next is a single
        // length byte.
        var nb = Encoding.UTF8.GetBytes(f[2].Length > 120 ? f[2][..120] : f[2]);
        // Offset of the length byte; Inspect reads the name from at + 1.
        int at = (int)_names.Length;
        _names.WriteByte((byte)nb.Length);                     // byte, nicht char!
        _names.Write(nb);
        _sections[k] = at;
        // Records which algorithms occur, so Inspect computes only those hashes per section.
        _hasMd5 |= k.Kind == 0; _hasSha1 |= k.Kind == 1; _hasSha256 |= k.Kind == 2;
        Ok(kind);
    }

    /// <summary>Hashliste .fp: Zeilen "MD5:Dateigröße:Name".</summary>
    public void AddFalsePositive(string line, string kind)
    {
        // Only the hash in the first field is used; size and name are only required to be present.
        var f = line.Split(':');
        if (f.Length < 3) { Skip(kind, "Format"); return; }
        var h = f[0].Trim().ToLowerInvariant();
        if ((h.Length != 32 && h.Length != 40 && h.Length != 64) || !h.All(Uri.IsHexDigit)) { Skip(kind, "Hash"); return; }
        // Lowercased on insert and compared ordinally, so FileContext hashes match only in the
        // same lowercase hex form.
        _fp.Add(h);
        Ok(kind);
    }

    /// <summary>SHA256, SHA1 oder MD5 der Datei in der Whitelist? Die Datei wird dann nicht weiter untersucht.</summary>
    public bool IsWhitelisted(FileContext ctx) =>
        _fp.Count > 0 && (_fp.Contains(ctx.Sha256) || _fp.Contains(ctx.Sha1) || _fp.Contains(ctx.Md5));

    /// <summary>Nach dem Laden aufrufen: ordnet die Muster nach Ziel, getrennt in Muster mit festem Versatz
    /// und frei schwebende; die Indizes der frei schwebenden werden je Zielmaske bei Bedarf gebaut.</summary>
    public void Freeze()
    {
        // byTarget collects fixed-offset entries; floating ones ('*') go into _idsByTarget.
        var byTarget = new Dictionary<int, List<int>>();
        _idsByTarget.Clear();
        // Rebuilds from all entries each time, so a later call also covers lines added after an
        // earlier Freeze.
        for (int i = 0; i < _entries.Count; i++)
        {
            var e = _entries[i];
            if (e.Off.Kind != '*')
            {
                if (!byTarget.TryGetValue(e.Target, out var l)) byTarget[e.Target] = l = new();
                l.Add(i);
            }
            else
            {
                if (!_idsByTarget.TryGetValue(e.Target, out var l)) _idsByTarget[e.Target] = l = (new List<int>(), new List<int>());
                (e.Fold ? l.Fold : l.Strict).Add(i);
            }
        }
        // Erstes Byte und Maske des Musters in Pos ablegen: die Schleife prüft es vor dem Aufruf von MatchAt.
        _positional = byTarget.ToDictionary(k => k.Key, k => k.Value.Select(i =>
        {
            var e = _entries[i];
            var el = e.P.Elements[0];
            // With a non-literal first element both stay 0, and a zero mask disables the
            // first-byte prefilter in Inspect.
            byte b0 = 0, m0 = 0;
            if (el is HexPattern.Lit l) { b0 = l.Value[0]; m0 = l.Mask[0]; }
            return new Pos(i, e.Off.Value, e.Off.Slack, e.Off.Section, e.Off.Kind, b0, m0);
        }).ToArray());
        // Cached indices were built from the old lists and are discarded.
        _combos.Clear();
        Frozen = true;
    }

    /// <summary>Indizes (normal und ohne Groß-/Kleinunterscheidung) aller frei schwebenden Muster der in
    /// <paramref name="mask"/> gesetzten Ziele; je Maske einmal gebaut und von allen Aufrufen geteilt.</summary>
    private (Index Strict, Index Fold) Combo(int mask) =>
        _combos.GetOrAdd(mask, m => new(() =>
        {
            // Target t corresponds to bit 1 << t of the mask; e.g. mask 0b101 combines targets 0
            // and 2.
            var ids = new List<int>(); var folds = new List<int>();
            foreach (var (t, l) in _idsByTarget) if ((m & (1 << t)) != 0) { ids.AddRange(l.Strict); folds.AddRange(l.Fold); }
            return (Build(ids), Build(folds));
        })).Value;

    /// <summary>Baut den Index: erste 4 Byte des Ankers → Kandidaten mit den folgenden bis zu 8 Byte
    /// samt Maske, dazu der Bloom-Filter über die Schlüssel.</summary>
    private Index Build(List<int> ids)
    {
        var map = new Dictionary<uint, List<Cand>>();
        // 65536 words of 64 bits give 2^22 bits, matching the 22-bit result of Hash.
        var bloom = new ulong[1 << 16];
        Span<byte> tail = stackalloc byte[8];
        Span<byte> care = stackalloc byte[8];
        foreach (var id in ids)
        {
            var anchor = _entries[id].P.Anchor;
            tail.Clear();
            care.Clear();
            // Copies up to 8 anchor bytes after the key and marks them significant; e.g. a 6-byte
            // anchor fills tail[0..1] with care 0xFF, the rest stays 0.
            for (int i = 0; i < 8 && PatLen + i < anchor.Length; i++) { tail[i] = anchor[PatLen + i]; care[i] = 0xFF; }
            // Assumes every anchor has at least PatLen bytes; MemoryMarshal.Read throws on a
            // shorter span.
            var key = MemoryMarshal.Read<uint>(anchor);
            if (!map.TryGetValue(key, out var l)) map[key] = l = new();
            l.Add(new Cand(id, MemoryMarshal.Read<ulong>(tail), MemoryMarshal.Read<ulong>(care)));
            // The word index is h >> 6 and the bit within it h & 63.
            var h = Hash(key);
            bloom[h >> 6] |= 1UL << (int)(h & 63);
        }
        return new Index
        {
            Map = map.ToDictionary(x => x.Key, x => x.Value.ToArray()),
            Bloom = bloom,
        };
    }

    /// <summary>Multiplikativer Hash eines 4-Byte-Schlüssels auf 22 Bit für den Bloom-Filter.</summary>
    private static uint Hash(uint key) => key * 2654435761u >> 10;

    /// <summary>Sucht alle 4-Byte-Schlüssel eines Index in einem Puffer und meldet die Kandidaten.
    /// Gibt false bei Zeitüberschreitung (Rest bleibt ungeprüft → Unvollständig).</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static bool ScanIndex(PatternStore.Index idx, byte[] data, int n, Action<int, Cand[]> hit, long deadline)
    {
        // Calls hit with the position and candidate array wherever a 4-byte key is in the map;
        // true means the whole buffer was passed.
        var bl = idx.Bloom;
        var map = idx.Map;
        // Last start where a full 4-byte key fits; with n < 4 the loop does not run.
        int max = n - PatLen;
        // Reads use unchecked references, so i must stay within 0..max to keep each 4-byte read
        // inside data.
        ref byte b0 = ref MemoryMarshal.GetArrayDataReference(data);
        for (int i = 0; i <= max; i++)
        {
            // Reads the clock only every 32768 positions (i & 0x7FFF == 0) to keep the inner loop
            // cheap.
            if ((i & 0x7FFF) == 0 && Stopwatch.GetTimestamp() > deadline) return false;
            uint key = Unsafe.ReadUnaligned<uint>(ref Unsafe.Add(ref b0, i));
            uint h = Hash(key);
            // A clear bit proves the key is absent; a set bit may be a collision, which the
            // dictionary lookup settles.
            if ((bl[h >> 6] >> (int)(h & 63) & 1UL) == 0) continue;       // Bloom-Bit aus: sicher kein Kandidat
            if (map.TryGetValue(key, out var ids)) hit(i, ids);
        }
        return true;
    }

    /// <summary>Index über die ersten 4 Byte der Anker mit vorgeschaltetem Bloom-Filter.</summary>
    private sealed class Index
    {
        /// <summary>
        /// False when the selected targets have no floating pattern of this kind.
        /// </summary>
        public bool Any => Map.Count > 0;
        /// <summary>
        /// Keys are read as native-endian uint, the same way ScanIndex reads the buffer, so both
        /// sides agree.
        /// </summary>
        public Dictionary<uint, Cand[]> Map = new();     // 4-Byte-Anfang → Kandidaten
        public ulong[] Bloom = new ulong[1 << 16];       // 1 Bit je Hash eines 4-Byte-Anfangs
    }
    /// <summary>Länge des Schlüssels im Index (erste Byte des Ankers).</summary>
    private const int PatLen = 4;

    /// <summary>
    /// Tail and TailMask hold the up to 8 anchor bytes after the key and which of them must match.
    /// </summary>
    private readonly record struct Cand(int Id, ulong Tail, ulong TailMask);

    /// <summary>
    /// Offset kind, base value, slack and section number from the entry's OffsetSpec, plus the
    /// first pattern byte and its mask for a quick reject.
    /// </summary>
    private readonly record struct Pos(int Id, long Value, long Slack, int Section, char Kind, byte B0, byte M0);

    /// <summary>Prüft einen Puffer gegen alle Muster: PE-Abschnitts-Hashes, Muster mit festem Versatz,
    /// frei schwebende Muster über den Index und zuletzt die Bedingungen der logischen Signaturen.</summary>
    public List<Detection> Inspect(byte[] d, int len, FileContext ctx)
    {
        // Clears this thread's lowercase cache, so a reused array with new content is lowercased
        // again instead of served stale.
        _lowerSrc = null;
        var result = new List<Detection>();
        // Stopwatch.Frequency is ticks per second, so the deadline lies MaxFileSeconds seconds
        // ahead.
        long deadline = Stopwatch.GetTimestamp() + MaxFileSeconds * Stopwatch.Frequency;
        // Returns empty when the buffer is shorter than the 4-byte index key and no section hashes
        // are loaded.
        if (len < 4 && _sections.Count == 0) return result;
        // pe is null for non-PE input; entry-point and section conditions then skip or fail.
        var pe = PeLayout.TryParse(d, len);
        long entryPoint = pe?.EntryPoint ?? -1;
        // Memoizes ClamTargets.Matches per target for this call, shared by the fixed-offset loop
        // and the mask build.
        var typeOk = new Dictionary<int, bool>();
        bool TypeOk(int t)
        {
            if (!typeOk.TryGetValue(t, out var ok)) typeOk[t] = ok = ClamTargets.Matches(t, d, len, pe);
            return ok;
        }

        if (pe is not null && _sections.Count > 0)
        {
            // PE-Abschnitts-Hashes: nur vollständig in der Datei enthaltene Abschnitte.
            foreach (var s in pe.Sections)
            {
                long size = s.RawSize;
                // Empty sections and those starting past the buffer end are not hashed.
                if (size == 0 || s.RawPtr >= len) continue;
                int n = (int)Math.Min(size, len - s.RawPtr);
                var b = d.AsSpan((int)s.RawPtr, n);
                // A section cut off by the buffer end is skipped rather than hashed partially.
                if (n != size) continue; // Abschnitt über das Dateiende hinaus

                void CheckSection(byte kind, byte[] hash)
                {
                    var k1 = BitConverter.ToUInt64(hash, 0);
                    var k2 = BitConverter.ToUInt64(hash, 8);
                    // Tries the exact section size first, then the wildcard size stored for "*"
                    // lines.
                    if (_sections.TryGetValue(new SecKey(k1, k2, (uint)size, kind), out var at)
                        || _sections.TryGetValue(new SecKey(k1, k2, uint.MaxValue, kind), out at))
                    {
                        // GetBuffer exposes the whole backing array; nb[at] is the name length and
                        // the bytes follow at at + 1.
                        var nb = _names.GetBuffer();
                        result.Add(new Detection("Muster", Encoding.UTF8.GetString(nb, at + 1, nb[at]) + " (PE-Abschnitt " + s.Name + ")", 100, true));
                    }
                }

                if (_hasMd5) CheckSection(0, MD5.HashData(b));
                if (_hasSha1) CheckSection(1, SHA1.HashData(b));
                if (_hasSha256) CheckSection(2, SHA256.HashData(b));
            }
        }

        if (_entries.Count > 0)
        {
            // Per logical signature, one hit counter per sub-signature, created on its first hit.
            var counts = new Dictionary<int, int[]>();
            // Names of ndb patterns already reported; both scans consult it to skip further
            // matching for a name.
            var ndbHits = new HashSet<string>(StringComparer.Ordinal);
            // Ndb-Muster: ein Ergebnis je Name; Ldb-Teilsignaturen: Treffer zählen.
            void Report(Entry e)
            {
                // Ldb < 0 marks an ndb entry, reported at once; sub-signature hits are only
                // counted and judged after all scans.
                if (e.Ldb < 0)
                {
                    if (ndbHits.Add(e.Name))
                        result.Add(new Detection("Muster", e.Name, 100, true));
                }
                else
                {
                    if (!counts.TryGetValue(e.Ldb, out var ct)) counts[e.Ldb] = ct = new int[_ldb[e.Ldb].SubCount];
                    ct[e.Sub]++;
                }
            }

            // Index-Suche über den ganzen Puffer; jeder Kandidat wird über die folgenden Byte vorgeprüft
            // und dann vollständig verglichen.
            void ScanIdx(byte[] data, int n, Index idx)
            {
                // An index without keys is skipped without touching the buffer.
                if (!idx.Any) return;
                if (!ScanIndex(idx, data, n, (i, ids) =>
                {
                    // ce says 8 bytes after the key lie inside the buffer, so the tail can be
                    // read; e.g. n = 20, i = 8: 8 + 4 + 8 = 20 ≤ 20.
                    bool ce = i + PatLen + 8 <= n;
                    ulong tail = ce ? MemoryMarshal.Read<ulong>(data.AsSpan(i + PatLen)) : 0;
                    foreach (var (id, want, care) in ids)
                    {
                        // Masked compare against the anchor bytes after the key; care is 0 beyond
                        // the anchor's end, so those buffer bytes are ignored.
                        if (ce && (tail & care) != want) continue;
                        var e = _entries[id];
                        var anchor = e.P.Anchor;
                        // Discards anchors that would run past the end of the data.
                        if (i + anchor.Length > n) continue;
                        // Near the end no tail was read, so the full anchor is compared instead.
                        if (!ce && !data.AsSpan(i, anchor.Length).SequenceEqual(anchor)) continue;  // Anker am Pufferende
                        if (e.Ldb < 0 && ndbHits.Contains(e.Name)) continue;
                        // The anchor sits PrefixLength bytes into the pattern, so the match starts
                        // that far before i; a negative start cannot match.
                        int s0 = i - e.P.PrefixLength;
                        if (s0 < 0 || !e.P.MatchAt(data, n, s0)) continue;
                        Report(e);
                    }
                }, deadline))
                    ctx.Incomplete = "Mustersuche nach " + MaxFileSeconds + " s abgebrochen";
            }

            // Muster mit festem Versatz, nur für passende Zieltypen.
            foreach (var (t, pos) in _positional)
            {
                // The type check runs once per target and is memoized by TypeOk.
                if (!TypeOk(t)) continue;
                foreach (var p in pos)
                {
                    long s;
                    switch (p.Kind)
                    {
                        // 'A' counts from the buffer start, 'E' back from its end, 'P' from the PE
                        // entry point, 'S' from a section's raw offset.
                        case 'A': s = p.Value; break;
                        case 'E': s = len - p.Value; break;
                        case 'P': if (entryPoint < 0) continue; s = entryPoint + p.Value; break;
                        case 'S':
                            if (pe is null || pe.Sections.Count == 0) continue;
                            // A negative section number selects the last section.
                            int si = p.Section < 0 ? pe.Sections.Count - 1 : p.Section;
                            if (si >= pe.Sections.Count) continue;
                            s = pe.Sections[si].RawPtr + p.Value; break;
                        default: continue;
                    }
                    // Tries each start from s to s + Slack inclusive and stops at the first match;
                    // e.g. kind 'E', Value 16, Slack 4, len 1000 tries 984 to 988.
                    for (long j = s; j <= s + p.Slack; j++)
                    {
                        // The first-byte test that follows compares raw bytes, so it is bypassed
                        // for case-insensitive entries, which are matched against Lower(d, len).
                        if (j < 0 || j >= len) break;
                        // M0==0 (Gruppe am Anfang): kein Vorfilter über das erste Byte
                        if (p.M0 != 0 && ((d[j] & p.M0) != (p.B0 & p.M0)) && !_entries[p.Id].Fold) continue;
                        var e = _entries[p.Id];
                        // An ndb name already reported ends the window for this entry.
                        if (e.Ldb < 0 && ndbHits.Contains(e.Name)) break;
                        // Case-insensitive entries match against this thread's lowercase copy,
                        // built once per buffer.
                        if (!e.P.MatchAt(e.Fold ? Lower(d, len) : d, len, (int)j)) continue;
                        Report(e);
                        // Only the first matching position counts, so one entry adds at most one
                        // hit per scan.
                        break;
                    }
                }
            }
            // Frei schwebende Muster aller passenden Zieltypen.
            int mask = 0;
            // One bit per target whose type check passes; the mask selects the cached index.
            foreach (var key in _idsByTarget.Keys) if (TypeOk(key)) mask |= 1 << key;
            if (mask != 0)
            {
                var c = Combo(mask);
                ScanIdx(d, len, c.Strict);
                // The case-insensitive index scans the lowercased copy and shares ndbHits, counts
                // and the deadline with the strict scan.
                if (c.Fold.Any) ScanIdx(Lower(d, len), len, c.Fold);
            }
            // Bedingungen der logischen Signaturen: Dateigröße, Abschnittszahl, Einsprungpunkt, Ausdruck.
            foreach (var (ci, ct) in counts)
            {
                // Only logical signatures with at least one sub-signature hit appear in counts;
                // the others are never evaluated.
                var l = _ldb[ci];
                // A minimum of -1 means the condition was absent from the target block; ranges are
                // inclusive at both ends.
                if (l.MinSize >= 0 && (len < l.MinSize || len > l.MaxSize)) continue;
                if (l.MinSections >= 0 && (pe is null || pe.Sections.Count < l.MinSections || pe.Sections.Count > l.MaxSections)) continue;
                if (l.MinEp >= 0 && (entryPoint < l.MinEp || entryPoint > l.MaxEp)) continue;
                // Eval decides the expression on the per-sub hit counts.
                if (l.Eval(ct)) result.Add(new Detection("Muster", l.Name, 100, true));
            }
        }
        return result;
    }

    /// <summary>ASCII-Kleinschreibung eines Puffers für Muster ohne Groß-/Kleinunterscheidung;
    /// das Ergebnis wird je Thread für denselben Puffer wiederverwendet.</summary>
    [ThreadStatic] private static byte[] _lowerBuf, _lowerSrc;
    /// <summary>
    /// Length of the last lowercased input; together with the array reference it identifies a cache
    /// hit.
    /// </summary>
    [ThreadStatic] private static int _lowerLen;

    /// <summary>
    /// Only bytes 65..90 ('A'..'Z') change, by setting bit 0x20; all others are copied unchanged.
    /// </summary>
    private static byte[] Lower(byte[] d, int len)
    {
        // A hit requires the same array instance and length; content is not compared, which is why
        // Inspect clears _lowerSrc first.
        if (ReferenceEquals(_lowerSrc, d) && _lowerLen == len && _lowerBuf is not null) return _lowerBuf;
        // Grows to at least 1 MiB (1 << 20) and is then kept for the thread; only the first len
        // bytes are valid.
        if (_lowerBuf is null || _lowerBuf.Length < len) _lowerBuf = new byte[Math.Max(len, 1 << 20)];
        for (int i = 0; i < len; i++) { var b = d[i]; _lowerBuf[i] = b is >= 65 and <= 90 ? (byte)(b | 0x20) : b; }
        _lowerSrc = d; _lowerLen = len;
        return _lowerBuf;
    }
}
