/*
 * Turns a comma-separated list of single pages and from-to ranges into zero-based indices, in the
 * order written and with duplicates kept; any malformed or out-of-range part throws
 * FormatException. With 10 pages, "1-3,5,8-" yields 0,1,2,4,7,8,9.
 */
namespace SecManager.Core.Pdf;

/// <summary>Liest Seitenangaben wie "1-3,5,8-" und liefert nullbasierte Seitenindizes.</summary>
public static class PageRange
{
  public static List<int> Parse(string spec, int pageCount)
  {
    if (string.IsNullOrWhiteSpace(spec)) throw new FormatException("Seitenangabe ist leer.");
    var result = new List<int>();
    foreach (var part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
      int from, to;
      var dash = part.IndexOf('-');
      if (dash < 0) from = to = ParseNumber(part);
      else
      {
        var left = part[..dash].Trim(); var right = part[(dash + 1)..].Trim();
        from = left.Length == 0 ? 1 : ParseNumber(left);            // "-3" = ab Seite 1
        to = right.Length == 0 ? pageCount : ParseNumber(right);      // "5-" = bis zur letzten Seite
      }
      // Reversed ranges such as "3-1" and numbers outside 1..pageCount are rejected here.
      if (from < 1 || to > pageCount || from > to)
        throw new FormatException($"Ungültiger Bereich \"{part}\" (Dokument hat {pageCount} Seiten).");
      for (int n = from; n <= to; n++)
        result.Add(n - 1);
    }
    return result;
  }

  private static int ParseNumber(string s)
  {
    if (!int.TryParse(s, out var n)) throw new FormatException("\"" + s + "\" ist keine Seitenzahl.");
    return n;
  }
}
