namespace SecManager.Core.Privacy;

/// <summary>
/// Which findings a sanitized copy must remove, and which spans to strip from
/// the text stream as well. Composes from scanner match kinds and caller terms.
/// </summary>
public sealed record RedactionSpec(
    IReadOnlyList<string> Terms,
    IReadOnlySet<FindingKind> Kinds)
{
    /// True when every term is blank and no finding kinds are selected.
    public bool IsEmpty => Terms.All(string.IsNullOrWhiteSpace) && Kinds.Count == 0;

    /// Index ranges (start, length) in <paramref name="text"/> covered by a term
    /// (case-insensitive, any number of occurrences) or by a scanner match of a selected kind.
    public List<(int start, int length)> Ranges(string text)
    {
        var found = new List<(int start, int length)>();
        foreach (var raw in Terms.Where(t => !string.IsNullOrWhiteSpace(t)))
        {
            // Surrounding whitespace is not matched, and the recorded length is that of the
            // trimmed term.
            var t = raw.Trim();
            var i = 0;
            while ((i = text.IndexOf(t, i, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                found.Add((i, t.Length));
                // Jumping past the match finds only non-overlapping occurrences of a term, so "aa"
                // in "aaa" yields just (0, 2).
                i += t.Length;
            }
        }
        if (Kinds.Count > 0)
            foreach (var (start, length, _) in PrivacyScanner.Matches(text, Kinds))
                found.Add((start, length));

        // Merge overlapping/adjacent ranges so a replacement never double-covers.
        found.Sort();
        var merged = new List<(int start, int length)>();
        foreach (var (start, length) in found)
        {
            // Using <= also joins ranges that merely touch: (0, 3) and (3, 2) become (0, 5).
            if (merged.Count > 0 && start <= merged[^1].start + merged[^1].length)
            {
                // Max keeps a containing range intact: (0, 10) followed by (2, 3) stays (0, 10).
                var end = Math.Max(start + length, merged[^1].start + merged[^1].length);
                merged[^1] = (merged[^1].start, end - merged[^1].start);
            }
            else merged.Add((start, length));
        }
        return merged;
    }
}

/// <summary>A rectangular redaction box.</summary>
public readonly record struct RedactBox(double X, double Y, double W, double H);

/// <summary>Stellt eine PDF-Seite als PNG dar, mit schwarzen Rechtecken über den Fundstellen;
/// stellt der Aufrufer der Bibliothek. Rechtecke und Seitenmaße in PDF-Punkten, von oben links.</summary>
public interface IPdfPageRenderer
{
    byte[] RenderPng(string path, int page, double dpi, IReadOnlyList<RedactBox> boxes, double width, double height);
}

public sealed record RedactionReport(
    string OutputPath,
    int Replacements,
    int PagesRasterized,
    IReadOnlyList<string> Residual,
    IReadOnlyList<string> Notes)
{
    public bool Verified => Residual.Count == 0;
}
