/*
 * Parses the PE headers of files that start with MZ and walks the section table. It adds heuristic
 * findings for known packer section names, for sections that are both executable and writable, and
 * for high-entropy code sections. It then searches the file head for combinations of API names.
 * I/O, argument or format errors from malformed files stop the analysis quietly, and any findings
 * gathered up to that point are still returned.
 */
using System.Text;

namespace SecManager.Core.Engine;

/// <summary>
/// Leichte Struktur- und Heuristikanalyse von Windows-Programmdateien (PE):
/// Packer-Abschnitte, Schreib-/Ausführungsrechte, sehr hohe Entropie,
/// Kombinationen typischer Injection-Funktionen. Warnindizien mit moderaten Scores.
/// </summary>
public sealed class PeDetector : IDetector
{
    private static readonly string[] Packers =
        ["UPX0", "UPX1", ".aspack", ".petite", ".themida", ".vmp0", ".vmp1", "MPRESS1", ".nsp0", ".enigma1"];

    public IEnumerable<Detection> Inspect(FileContext ctx)
    {
        var result = new List<Detection>();
        // The 64-byte minimum covers the DOS header, whose e_lfanew field at offset 0x3C is read
        // next.
        if (ctx.Head.Length < 64 || ctx.Head[0] != 'M' || ctx.Head[1] != 'Z') return result;
        try { Analyze(ctx, result); }
        catch (Exception e) when (e is EndOfStreamException or IOException or ArgumentException or InvalidDataException)
        { /* beschädigte Datei */ }
        return result;
    }

    private static void Analyze(FileContext ctx, List<Detection> result)
    {
        var s = ctx.Stream;
        using var r = new BinaryReader(s, Encoding.ASCII, leaveOpen: true);
        s.Position = 0x3C; int pe = r.ReadInt32();
        // The offset must be positive and leave at least 256 bytes after it before any seek to it.
        if (pe <= 0 || pe > s.Length - 256) return;
        // 0x00004550 is the PE\0\0 signature read as a little-endian uint.
        s.Position = pe; if (r.ReadUInt32() != 0x00004550) return;
        r.ReadUInt16();                      // Maschine
        int count = r.ReadUInt16();
        s.Position += 12;                    // Zeit, Symboltabelle, Symbolanzahl
        int optSize = r.ReadUInt16();
        // The section table comes after the 4-byte signature and the 20-byte file header, hence pe
        // + 24, plus the optional header size just read.
        s.Position = pe + 24 + optSize;      // Abschnittstabelle
        // A count of zero or more than 96 ends the analysis, which limits the loop on corrupt
        // headers.
        if (count > 96 || count == 0) return;

        var sections = new List<Section>();
        for (int i = 0; i < count; i++)
        {
            var name = Encoding.ASCII.GetString(r.ReadBytes(8)).TrimEnd('\0');
            r.ReadUInt32(); r.ReadUInt32();        // VirtualSize, VirtualAddress
            var rawSize = r.ReadUInt32(); var rawPtr = r.ReadUInt32();
            r.ReadBytes(12);                       // Relocs, LineNumbers
            // Each 40-byte entry is read as an 8-byte name, 16 bytes of sizes and addresses, 12
            // skipped bytes and finally the 4-byte characteristics.
            sections.Add(new(name, rawSize, rawPtr, r.ReadUInt32()));
        }
        bool packed = false;
        foreach (var sec in sections)
        {
            if (Packers.Contains(sec.Name, StringComparer.OrdinalIgnoreCase))
                result.Add(new Detection("Heuristik", $"Packer-Abschnitt „{sec.Name}“", 25));
            // 0x20000000 is the section-execute flag and 0x80000000 the section-write flag.
            var code = (sec.Chars & 0x20000000) != 0;
            if (code && (sec.Chars & 0x80000000) != 0)
                result.Add(new Detection("Heuristik", $"Abschnitt „{sec.Name}“ ist ausführbar und beschreibbar", 15));
            // Entropy is measured only for executable sections of at least 4096 raw bytes that lie
            // wholly inside the file. At most 2,000,000 bytes are read, and the `packed` flag
            // allows only one entropy finding per file.
            if (code && sec.RawSize >= 4096 && (long)sec.RawPtr + sec.RawSize <= s.Length)
            {
                s.Position = sec.RawPtr;
                var data = r.ReadBytes((int)Math.Min(sec.RawSize, 2_000_000));
                if (!packed && Entropy(data) > 7.4)
                {
                    packed = true;
                    result.Add(new Detection("Heuristik", $"Sehr hohe Entropie in „{sec.Name}“ (gepackter/verschlüsselter Code)", 20));
                }
            }
        }
        // Only ctx.Head is searched. Latin-1 maps each byte to exactly one char, so ASCII import
        // names stay intact.
        var text = Encoding.Latin1.GetString(ctx.Head);
        if (new[] { "VirtualAllocEx", "WriteProcessMemory", "CreateRemoteThread" }.All(text.Contains))
            result.Add(new Detection("Heuristik", "Kombination typischer Prozess-Injection-Funktionen", 30));
        if (text.Contains("SetWindowsHookEx") && text.Contains("GetAsyncKeyState"))
            result.Add(new Detection("Heuristik", "Kombination typischer Keylogger-Funktionen", 25));
    }

    private sealed record Section(string Name, uint RawSize, uint RawPtr, uint Chars);

    /// <summary>Shannon-Entropie in Bit/Byte (0-8).</summary>
    public static double Entropy(byte[] data)
    {
        if (data.Length == 0) return 0;
        // Sums -p·log2(p) over the byte frequencies. For example, two byte values in equal halves
        // give 1.0 and all 256 values equally often give 8.0.
        var counts = new int[256];
        foreach (var b in data) counts[b]++;
        double e = 0;
        foreach (var c in counts)
            if (c != 0) { double p = (double)c / data.Length; e -= p * Math.Log2(p); }
        return e;
    }
}
