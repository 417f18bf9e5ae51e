namespace SecManager.Core.Engine;

/// <summary>A file being scanned: metadata plus every digest, computed in one pass
/// and cached so signatures never re-read the file. Cross-platform (pure streams) so
/// carve signatures behave identically on every OS.
/// Either streamed (<see cref="Stream"/>, the scanner's path for every size — hashes
/// the file without ever holding it whole) or in memory (<see cref="Bytes"/>, for
/// synthesised embedded chunks). <see cref="Bytes"/> may be populated afterwards for
/// carve slack windows.</summary>
public sealed class FileContext
{
    public required string Name { get; init; }    // virus name / original file name
    public required long Length { get; init; }
    public required System.IO.Stream Stream { get; init; }   // positioned at 0
    public required byte[] Head { get; init; }    // first ≤1 MiB (sniffing/offset 0)
    public required string Md5 { get; init; }
    public required string Sha1 { get; init; }
    public required string Sha256 { get; init; }

    /// <summary>Lower-cased extension with the dot, e.g. ".pdf", or "" — old ClamAV
    /// signatures ignore the actual file signature and trust the name alone.</summary>
    public string Extension => System.IO.Path.GetExtension(Name).ToLowerInvariant();

    /// <summary>On-disk path when the bytes live in a real file (opened on demand for
    /// carve slack); null for synthesised or pipe-delivered files.</summary>
    public string? DiskPath { get; init; }

    /// <summary>In-memory bytes (null when <see cref="Stream"/>-backed). Frozen at the
    /// cap for evaluations that overran memory.</summary>
    public byte[]? Bytes { get; set; }

    public string? Incomplete { get; set; }
}

public sealed class PeLayout
{
    public sealed record Section(string Name, uint RawSize, uint RawPtr, uint VirtAddr, uint VirtSize);
    public IReadOnlyList<Section> Sections { get; init; } = Array.Empty<Section>();
    public long EntryPoint { get; init; }   // file offset, -1 = none

    /// <summary>Liest die Abschnittstabelle aus den ersten <paramref name="len"/> Byte;
    /// null, wenn der Puffer keine PE-Datei ist.</summary>
    public static PeLayout? TryParse(byte[] d, int len)
    {
        if (len < 64 || d[0] != 'M' || d[1] != 'Z') return null;
        int pe = BitConverter.ToInt32(d, 0x3C);
        if (pe <= 0 || pe > len - 24 || BitConverter.ToUInt32(d, pe) != 0x00004550) return null;
        int count = BitConverter.ToUInt16(d, pe + 6);
        int optSize = BitConverter.ToUInt16(d, pe + 20);
        long rva = optSize >= 20 ? BitConverter.ToUInt32(d, pe + 24 + 16) : 0;
        int table = pe + 24 + optSize;
        if (count == 0 || count > 96 || table + count * 40L > len) return null;
        var sections = new List<Section>();
        for (int i = 0, o = table; i < count; i++, o += 40)
            sections.Add(new Section(System.Text.Encoding.ASCII.GetString(d, o, 8).TrimEnd('\0'),
                BitConverter.ToUInt32(d, o + 16), BitConverter.ToUInt32(d, o + 20),
                BitConverter.ToUInt32(d, o + 12), BitConverter.ToUInt32(d, o + 8)));
        // Der Einsprungpunkt ist eine RVA: über den Abschnitt, der sie enthält, in einen
        // Dateiversatz umrechnen; vor dem ersten Abschnitt liegen die Köpfe 1:1 in der Datei.
        long ep = -1;
        if (rva > 0 && rva < sections.Min(s => s.VirtAddr)) ep = rva;
        else if (rva > 0)
            foreach (var s in sections)
                if (rva >= s.VirtAddr && rva < s.VirtAddr + Math.Max(s.VirtSize, s.RawSize))
                { ep = rva - s.VirtAddr + s.RawPtr; break; }
        return new PeLayout { Sections = sections, EntryPoint = ep };
    }
}

/// <summary>Byte offsets in ClamAV's notation. Any of:
/// `*` anywhere · `2048` exact · `2048,16` fixed with slack (2048..2064) ·
/// `EOF-1024` from end · `EP+30` from entry point (may be negative) ·
/// `S<N>+<off>` section N start + off (N may be `L` for the last section).
/// Missing prerequisites (no PE for EP/section) fail the alternative.</summary>
public sealed record OffsetSpec(char Kind, long Value, long Slack, int Section = 0)
{
    public static OffsetSpec? Parse(string s)
    {
        // Whitespace is trimmed first, so a blank or all-space field counts as `*` and matches
        // anywhere.
        s = s.Trim();
        if (s == "*" || s.Length == 0) return new OffsetSpec('*', 0, 0);
        long slack = 0;
        var comma = s.IndexOf(',');
        if (comma >= 0)
        {
            // NumberStyles.None admits digits only, with no sign or spaces, so a malformed or
            // negative slack rejects the whole spec.
            if (!long.TryParse(s[(comma + 1)..],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out slack)) return null;
            // Slack is split off before the base is read, so "2048,16" gives base 2048 and slack
            // 16.
            s = s[..comma];
        }
        // A bare number is tried first; the digits-only style cannot swallow the "EOF-" or "EP"
        // prefixes.
        if (long.TryParse(s, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var abs))
            return new OffsetSpec('A', abs, slack);
        if (s.StartsWith("EOF-", StringComparison.Ordinal) &&
            long.TryParse(s[4..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var eof))
            return new OffsetSpec('E', eof, slack);
        if (s.StartsWith("EP+", StringComparison.Ordinal) &&
            long.TryParse(s[3..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var ep))
            return new OffsetSpec('P', ep, slack);
        // "EP-" is stored as a negative Value so Allows can always add it to the entry point.
        if (s.StartsWith("EP-", StringComparison.Ordinal) &&
            long.TryParse(s[3..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var epm))
            return new OffsetSpec('P', -epm, slack);
        // "L" becomes the sentinel -1, which Allows resolves to the last section once the section
        // count is known.
        var st = System.Text.RegularExpressions.Regex.Match(s, @"^S(\d+|L)\+(\d+)$");
        if (st.Success && long.TryParse(st.Groups[2].Value,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var so))
            return new OffsetSpec('S', so, slack,
                st.Groups[1].Value == "L" ? -1
                    : int.Parse(st.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
        // Any other form, or an unparsable number, returns null.
        return null;   // '*'-only Stail etc. — unused by the shipped sigs
    }

    /// <summary>Does a candidate match at <paramref name="start"/> satisfy this spec?</summary>
    public bool Allows(long start, long fileLen, long ep, PeLayout? pe = null)
    {
        switch (Kind)
        {
            case '*': return true;
            // The window includes both ends: "2048,16" accepts 17 starts, 2048 through 2064.
            case 'A': return start >= Value && start <= Value + Slack;
            case 'E':
            {
                // "EOF-1024" on a 5000-byte file gives a target of 3976.
                var target = fileLen - Value;
                return start >= target && start <= target + Slack;
            }
            case 'P':
                // An entry point of -1 means the file has none, so entry-point offsets cannot
                // match.
                if (ep < 0) return false;
                {
                    var target = ep + Value;
                    return start >= target && start <= target + Slack;
                }
            case 'S':
                if (pe == null || pe.Sections.Count == 0) return false;
                {
                    // -1 means the last section, so with 4 sections idx is 3.
                    var idx = Section < 0 ? pe.Sections.Count - 1 : Section;
                    if (idx >= pe.Sections.Count) return false;
                    // RawPtr is used because start is a file offset. "S0+30" with RawPtr 0x400
                    // targets 1054.
                    var target = pe.Sections[idx].RawPtr + Value;
                    return start >= target && start <= target + Slack;
                }
        }
        return false;
    }
}

/// <summary>ClamAV body-target detection on the analysed buffer (bytes may be frozen
/// at the 10 MB cap — same limitation native ClamAV has at `--max-filesize`).</summary>
public static class ClamTargets
{
    /// <summary>
    /// Only the first len bytes of d are inspected. Every magic check first confirms len is long
    /// enough.
    /// </summary>
    public static bool Matches(int target, byte[] d, int len, PeLayout? pe) => target switch
    {
        0 => true,                                                   // any file
        1 => pe != null,                                             // PE
        2 => len >= 8 && d[0] == 0xD0 && d[1] == 0xCF && d[2] == 0x11 && d[3] == 0xE0 &&
             d[4] == 0xA1 && d[5] == 0xB1,                           // OLE2 (doc/xls/ppt/msi)
        6 => len >= 4 && d[0] == 0x7F && d[1] == 0x45 && d[2] == 0x4C && d[3] == 0x46,   // ELF
        9 => len >= 4 && (((d[0] == 0xCE || d[0] == 0xCF) && d[1] == 0xFA && d[2] == 0xED && d[3] == 0xFE) || // Mach-O 32/64 LE
                          (d[0] == 0xFE && d[1] == 0xED && d[2] == 0xFA && (d[3] == 0xCE || d[3] == 0xCF)) || // Mach-O BE
                          (d[0] == 0xCA && d[1] == 0xFE && d[2] == 0xBA && d[3] == 0xBE)), // Mach-O fat
        10 => len >= 5 && System.MemoryExtensions.IndexOf(d.AsSpan(0, Math.Min(len, 1024)), "%PDF-"u8) >= 0,
        _ => false,                                                  // HTML(3)/Mail(4) signatures skipped
    };

    /// <summary>Whether the engine understands this target — unknown ones make a
    /// signature Unsupported rather than match-everything.</summary>
    public static bool Supported(int target) =>
        target is 0 or 1 or 2 or 6 or 9 or 10;
}
