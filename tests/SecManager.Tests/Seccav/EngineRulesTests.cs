/*
 * Tests the signature engine in pieces on synthetic inputs: HexPattern parsing and matching,
 * logical signatures in PatternStore, target types and offsets measured against a hand-built PE,
 * CVD headers and checksums via CvdReader, SignatureStore loading, and ScanEngine's handling of
 * ZIP members. Patterns enter as database lines, the store is frozen and only then inspected; Hits
 * performs those last two steps. Cvd.Build supplies database files, and Pe supplies an executable
 * whose offsets the tests compute by hand.
 */
using System.IO.Compression;
using System.Text;
using SecManager.Core.Antivirus;
using SecManager.Core.Engine;

namespace SecManager.Tests.Seccav;

/// <summary>The rules the scan rests on: hex patterns, logical signatures, pattern targets and
/// offsets, database headers and checksums, archive members.</summary>
public sealed class EngineRulesTests : IDisposable
{
    private readonly TempDir _t = new();
    public void Dispose() => _t.Dispose();

    /// <summary>
    /// The hashes are left empty, so only content-based matching can fire. Both Stream and Head
    /// expose the whole buffer.
    /// </summary>
    private static FileContext Ctx(byte[] d) => new()
    {
        Name = "x.bin", Length = d.Length, Stream = new MemoryStream(d), Head = d, Md5 = "", Sha1 = "", Sha256 = ""
    };

    private static List<string> Hits(PatternStore p, byte[] d)
    {
        // Freeze must come before Inspect; the ELF test below shows that an unfrozen store finds
        // nothing.
        p.Freeze();
        return p.Inspect(d, d.Length, Ctx(d)).Select(x => x.Name).ToList();
    }

    /// <summary>
    /// The cases cover a literal match, "4?" matching any byte whose high nibble is 4 ('O' is 0x4F
    /// but '0' is 0x30), the alternation (45|46), and the gap {2-3}, which allows "12" but not the
    /// four bytes "1234". A "*" gap allows any length.
    /// </summary>
    [Theory]
    [InlineData("41424344", "xxABCDxx", true)]
    [InlineData("41424344", "xxABCxDx", false)]
    [InlineData("4?41424344", "xxOABCDx", true)]
    [InlineData("4?41424344", "xx0ABCDx", false)]
    [InlineData("41424344(45|46)47", "ABCDFG", true)]
    [InlineData("41424344(45|46)47", "ABCDHG", false)]
    [InlineData("41424344{2-3}5a", "ABCD12Z", true)]
    [InlineData("41424344{2-3}5a", "ABCD1234Z", false)]
    [InlineData("41424344*5a", "ABCD..........Z", true)]
    public void HexPattern_Matches(string hex, string text, bool match)
    {
        var p = HexPattern.Parse(hex, out var why);
        Assert.NotNull(p);
        Assert.Null(why);
        var d = Encoding.ASCII.GetBytes(text);
        // Tries every start offset, because MatchAt only tests a match beginning exactly at i.
        Assert.Equal(match, Enumerable.Range(0, d.Length).Any(i => p.MatchAt(d, d.Length, i)));
    }

    /// <summary>
    /// Each construct that cannot be translated comes back as null with a reason: negation, a byte
    /// range, a leading gap, a missing specific anchor and an odd number of hex digits. A fixed gap
    /// {2} is accepted with no reason.
    /// </summary>
    [Theory]
    [InlineData("4142!(43)4445", "Negation")]
    [InlineData("41424344[1-2]45", "Bereich")]
    [InlineData("{2}41424344", "führende Lücke")]
    [InlineData("0000000041", "kein spezifischer Anker")]
    [InlineData("414243444", "Zeichen")]
    [InlineData("41424344{2}45", null)]
    public void HexPattern_RefusesWhatItCannotTranslate(string hex, string? why)
    {
        var p = HexPattern.Parse(hex, out var reason);
        Assert.Equal(why, reason);
        Assert.Equal(why is null, p is not null);
    }

    [Fact]
    public void HexPattern_WideAndIgnoreCase()
    {
        var wide = HexPattern.Parse("41424344", out _, wide: true)!;
        // Encoding.Unicode is UTF-16 little-endian, so the wide pattern must match 41 00 42 00 43
        // 00 44 00.
        var w = Encoding.Unicode.GetBytes("ABCD");
        Assert.True(wide.MatchAt(w, w.Length, 0));
        var fold = HexPattern.Parse("61626364", out _, ignoreCase: true)!;
        var lower = "abcd"u8.ToArray();
        Assert.True(fold.MatchAt(lower, 4, 0));
        // Wide patterns with gaps are refused with their own reason.
        Assert.Null(HexPattern.Parse("41424344{2}45", out var why, wide: true));
        Assert.Equal("weit mit Lücke", why);
    }

    [Theory]
    [InlineData("0&1", "ABCD EFGH", true)]
    [InlineData("0&1", "ABCD", false)]
    [InlineData("0|1", "EFGH", true)]
    [InlineData("0>1", "ABCD ABCD", true)]
    [InlineData("0>1", "ABCD", false)]
    [InlineData("(0|1|2)>1", "ABCD IJKL", true)]
    [InlineData("(0|1|2)>1", "IJKL", false)]
    [InlineData("(0|1)=1&2", "ABCD IJKL", true)]
    [InlineData("(0|1)=1&2", "ABCD EFGH IJKL", false)]
    public void LogicalSig_CountsAndGroups(string expr, string text, bool match)
    {
        var p = new PatternStore();
        // Sub-signatures 0, 1 and 2 are ABCD, EFGH and IJKL. In "0>1", ABCD must occur more than
        // once. In "(0|1)=1&2", the ABCD/EFGH group must count exactly one hit and IJKL must be
        // present, so adding EFGH makes two hits and fails.
        p.AddLdb($"Test.Logic;Target:0;{expr};41424344;45464748;494a4b4c");
        Assert.Equal(1, p.LdbCount);
        Assert.Equal(match, Hits(p, Encoding.ASCII.GetBytes(text)).Contains("Test.Logic"));
    }

    /// <summary>
    /// The refused lines are: &amp; and | mixed without parentheses, a reference to sub-signature 3
    /// when only 0 to 2 exist, target 3, a Container attribute, an unknown modifier and a
    /// sub-signature in /…/ form.
    /// </summary>
    [Theory]
    [InlineData("Target:0;0&1|2;41424344;45464748;494a4b4c", "Ausdruck: gemischte Operatoren")]
    [InlineData("Target:0;0&3;41424344;45464748;494a4b4c", "Ausdruck: Teilsignatur")]
    [InlineData("Target:3;0;41424344", "Ziel nicht unterstützt")]
    [InlineData("Target:0,Container:CL_TYPE_ZIP;0;41424344", "Zielangabe Container")]
    [InlineData("Target:0;0&1;41424344;45464748::x", "Modifikator x")]
    [InlineData("Target:0;0;41424344/abc/", "Teilsignatur mit PCRE/Makro")]
    public void LogicalSig_RefusedLinesAreCountedWithTheirReason(string rest, string reason)
    {
        var p = new PatternStore();
        p.AddLdb("Test.Bad;" + rest);
        var cov = Assert.Single(p.Coverage());
        // A refused line does not throw. It is counted as skipped, and its reason becomes the
        // single key in Reasons.
        Assert.Equal((0, 1), (cov.Loaded, cov.Skipped));
        Assert.Equal(reason, Assert.Single(cov.Reasons).Key);
    }

    /// <summary>A minimal PE: one section .text (RVA 0x1000, file offset 0x200), entry point RVA 0x1010.</summary>
    internal static byte[] Pe(int markerAt, byte[] marker)
    {
        var d = new byte[0x400];
        d[0] = (byte)'M'; d[1] = (byte)'Z';
        // e_lfanew at 0x3C points to the PE signature at 0x40, so the COFF header starts at 0x44
        // and NumberOfSections sits at 0x46.
        BitConverter.GetBytes(0x40).CopyTo(d, 0x3C);
        "PE\0\0"u8.CopyTo(d.AsSpan(0x40));
        BitConverter.GetBytes((ushort)1).CopyTo(d, 0x46);
        // SizeOfOptionalHeader is 0xE0. The optional header starts at 0x58, with
        // AddressOfEntryPoint 16 bytes into it.
        BitConverter.GetBytes((ushort)0xE0).CopyTo(d, 0x54);
        BitConverter.GetBytes(0x1010).CopyTo(d, 0x58 + 16);
        // The section table follows the optional header at 0x58 + 0xE0 = 0x138.
        var s = 0x58 + 0xE0;
        ".text"u8.CopyTo(d.AsSpan(s));
        // The header fields, in order, are VirtualSize, VirtualAddress, SizeOfRawData and
        // PointerToRawData. The entry point therefore maps to file offset 0x1010 - 0x1000 + 0x200
        // = 0x210.
        BitConverter.GetBytes(0x200).CopyTo(d, s + 8);
        BitConverter.GetBytes(0x1000).CopyTo(d, s + 12);
        BitConverter.GetBytes(0x200).CopyTo(d, s + 16);
        BitConverter.GetBytes(0x200).CopyTo(d, s + 20);
        marker.CopyTo(d, markerAt);
        return d;
    }

    [Fact]
    public void PeLayout_ReadsSectionsAndEntryPointAsFileOffset()
    {
        var pe = PeLayout.TryParse(Pe(0x300, [1, 2, 3, 4]), 0x400)!;
        var s = Assert.Single(pe.Sections);
        Assert.Equal((".text", 0x200u, 0x200u, 0x1000u), (s.Name, s.RawSize, s.RawPtr, s.VirtAddr));
        Assert.Equal(0x210, pe.EntryPoint);
        // Text that starts with "MZ" but has no PE header behind it yields null rather than a
        // partial layout.
        Assert.Null(PeLayout.TryParse("MZ not a portable executable at all, just text padding it out to 64 bytes"u8.ToArray(), 70));
    }

    [Theory]
    [InlineData("0", 0x210, true)]          // any file
    [InlineData("6", 0x210, false)]         // ELF only
    [InlineData("1", 0x210, true)]          // PE
    public void PatternStore_Targets(string target, int at, bool match)
    {
        var p = new PatternStore();
        p.AddNdb($"Test.T:{target}:*:cafebabe11223344");
        // The marker sits at 0x210, the entry point. Target 0 and target 1 match there, but target
        // 6 does not apply to a PE.
        Assert.Equal(match, Hits(p, Pe(at, Convert.FromHexString("cafebabe11223344"))).Count == 1);
    }

    [Theory]
    [InlineData("EP+0", 0x210, true)]
    [InlineData("EP+0", 0x220, false)]
    [InlineData("EP-16,16", 0x210, true)]
    [InlineData("S0+16", 0x210, true)]
    [InlineData("SL+32", 0x220, true)]
    [InlineData("528", 0x210, true)]
    [InlineData("520,8", 0x210, true)]
    [InlineData("520,7", 0x210, false)]
    [InlineData("EOF-496", 0x210, true)]
    public void PatternStore_Offsets(string offset, int at, bool match)
    {
        var p = new PatternStore();
        p.AddNdb($"Test.O:1:{offset}:cafebabe11223344");
        Assert.Equal(match, Hits(p, Pe(at, Convert.FromHexString("cafebabe11223344"))).Count == 1);
    }

    [Fact]
    public void PatternStore_NothingFoundBeforeFreeze_AndElfTarget()
    {
        var store = new SignatureStore();
        store.Patterns.AddNdb("Test.Elf:6:0:7f454c4602010100");
        var elf = Convert.FromHexString("7f454c46020101000000");
        // Before Freeze the detector reports nothing, even for a matching ELF.
        Assert.Empty(new ClamPatternDetector(store).Inspect(Ctx(elf)));
        store.Patterns.Freeze();
        Assert.Single(new ClamPatternDetector(store).Inspect(Ctx(elf)));
        // Changing one byte of the ELF magic removes the hit.
        Assert.Empty(new ClamPatternDetector(store).Inspect(Ctx(Convert.FromHexString("7f454c4502010100aaaa"))));
    }

    [Fact]
    public void CvdReader_HeaderAndChecksum()
    {
        // The CVD is built with version 27123, a declared signature count of 3, and two member
        // files.
        var path = _t.Write("daily.cvd", Cvd.Build(27123, new Dictionary<string, string> { ["daily.hdb"] = "a\nb\n", ["daily.ndb"] = "c" }, sigs: 3));
        var h = CvdReader.ReadHeader(path);
        Assert.Equal(("daily", 27123, 3), (h.Name, h.Version, h.SigCount));
        // ReadHeader must return the build time stamped by Cvd.Build as the same UTC instant.
        Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc), h.BuildTime.ToUniversalTime());
        Assert.True(CvdReader.VerifyChecksum(path));
        // Lines are counted per extension. "a\nb\n" counts as 2, and "c" without a final newline
        // still counts as 1.
        Assert.Equal(new Dictionary<string, int> { [".hdb"] = 2, [".ndb"] = 1 }, CvdReader.CountLines(path));

        var bytes = File.ReadAllBytes(path);
        // Flipping one bit near the end of the file is enough for VerifyChecksum to fail.
        bytes[^3] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.False(CvdReader.VerifyChecksum(path));

        Assert.Throws<InvalidDataException>(() => CvdReader.ReadHeader(_t.Write("short.cvd", "ClamAV-VDB:x")));
        // Both a file shorter than a header and 600 bytes without the magic prefix throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => CvdReader.ReadHeader(_t.Write("other.cvd", new string('x', 600))));
    }

    [Fact]
    public void SignatureStore_Load_PrefersCldAndMarksEmptyFolderLoaded()
    {
        var dir = _t["db"];
        Directory.CreateDirectory(dir);
        var store = new SignatureStore();
        // An empty folder still counts as loaded, with no newest database.
        store.Load(dir);
        Assert.True(store.Loaded);
        Assert.Null(store.Newest);

        File.WriteAllBytes(Path.Combine(dir, "daily.cvd"), Cvd.Build(1, new Dictionary<string, string> { ["daily.hdb"] = new string('a', 32) + ":*:Old\n" }));
        File.WriteAllBytes(Path.Combine(dir, "daily.cld"), Cvd.Build(2, new Dictionary<string, string> { ["daily.hdb"] = new string('b', 32) + ":4:New\n" }));
        // Both daily.cvd and daily.cld are present, and only the .cld content ends up in the
        // store.
        store.Load(dir);
        Assert.Equal("New", store.Lookup(new string('b', 32), 4));
        // Lookup needs both the hash and the size to match, so size 5 finds nothing.
        Assert.Null(store.Lookup(new string('b', 32), 5));
        Assert.Null(store.Lookup(new string('a', 32), 1));
        Assert.NotNull(store.Newest);

        // The header is padded to 512 bytes so that only the non-numeric version field is wrong.
        // Load then throws instead of skipping the file.
        File.WriteAllBytes(Path.Combine(dir, "main.cvd"), "ClamAV-VDB:x:notanumber:1:90:00:x:x:0".PadRight(512).Select(c => (byte)c).ToArray());
        Assert.Throws<InvalidDataException>(() => store.Load(dir));
    }

    [Fact]
    public void ZipMembers_AreScanned_MacrosAndNestedArchivesReported()
    {
        var zip = _t["a.zip"];
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(z.CreateEntry("dir/eicar.com").Open())) w.Write(SeccavCliTests.Eicar);
            // The nested member holds only the two bytes "PK". It is listed in Skipped, prefixed
            // with the outer path, rather than unpacked.
            using (var w = new StreamWriter(z.CreateEntry("inner.zip").Open())) w.Write("PK");
            using (var w = new StreamWriter(z.CreateEntry("readme.txt").Open())) w.Write("clean");
        }
        var docx = _t["b.docx"];
        using (var z = ZipFile.Open(docx, ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry("word/vbaProject.bin").Open())) w.Write("vba");

        var r = new ScanEngine().Scan([zip, docx]);
        // Findings inside an archive are named outer path, "!", then the member path.
        var member = Assert.Single(r.Findings, f => f.Path == zip + "!dir/eicar.com");
        Assert.Equal(Verdict.Malicious, member.Verdict);
        Assert.Contains(r.Skipped, s => s.StartsWith(zip + "!inner.zip"));
        var macro = Assert.Single(r.Findings, f => f.Path == docx);
        Assert.Equal(Verdict.Suspicious, macro.Verdict);
        // FilesScanned counts the two paths given and not their members. Complete is false because
        // a member was skipped.
        Assert.Equal(2, r.FilesScanned);
        Assert.False(r.Complete);
    }
}
