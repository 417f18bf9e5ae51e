/*
 * Turns a basesig string into a tree of Sub and Group records by recursive descent.
 * ParseExpression starts ParseOr, which chains terms joined by a single operator kind. ParseTerm
 * reads either a bracketed subexpression or a subsignature index, each with an optional counter. A
 * failed parse returns null and leaves a short reason in why, and Eval walks the finished tree
 * against per-subsignature hit counts.
 */
namespace SecManager.Core.Engine;

/// <summary>
/// Logische Signatur (Sigtool .ldb). `basesig` ist ein Ausdruck über
/// Teilsignaturen: Treffer-Anzahl je Teilsignatur wird verglichen (`3>2`),
/// mit `&amp;` und `|` verknüpft und in Klammern gruppiert, z.B.
/// `(0|1|2|3)>2&amp;(4|5)=1`; ein Zähler auf einer Klammer zählt die erfüllten
/// Zweige der Gruppe (`(4|5)=1`). Gemischte Operatoren auf einer Ebene werden abgelehnt.
/// </summary>
public sealed class LogicalSig
{
    public required string Name { get; init; }
    public required int Target { get; init; }
    public required int SubCount { get; init; }
    public long MinSize { get; init; } = -1;
    public long MaxSize { get; init; } = -1;
    public int MinSections { get; init; } = -1;
    public int MaxSections { get; init; } = -1;
    public long MinEp { get; init; } = -1;
    public long MaxEp { get; init; } = -1;

    /// <summary>Der geparste `basesig`.</summary>
    internal Node Root { get; init; } = null!;

    /// <summary>Prüft die Teilsignatur-Trefferzahlen gegen den Ausdruck.</summary>
    public bool Eval(int[] counts) => Eval(Root, counts);

    /// <summary>
    /// Counted groups are matched before the plain and/or cases, so a counted group ignores IsAnd.
    /// Example: "(0|1|2)&gt;1&amp;3" with counts [1,0,2,0] has two satisfied branches, so 2&gt;1
    /// holds, but subsignature 3 has no hits, so the and-group yields false.
    /// </summary>
    private static bool Eval(Node n, int[] counts)
    {
        switch (n)
        {
            case Sub s:
            {
                int c = counts[s.Index];
                // Op ' ' means no counter, so the subsignature matches on at least one hit; counts
                // needs an entry for every index used, or the lookup throws.
                return s.Op switch { '=' => c == s.Count, '>' => c > s.Count, '<' => c < s.Count, _ => c > 0 };
            }
            case Group { Op: not ' ' } op:
            {
                // Zahl der erfüllten Zweige der Gruppe.
                int n2 = op.Items.Count(x => Eval(x, counts));
                // Anything other than '=' or '>' is treated as '<', the only other operator the
                // parser stores.
                return op.Op switch { '=' => n2 == op.Count, '>' => n2 > op.Count, _ => n2 < op.Count };
            }
            case Group { IsAnd: false } any:
                return any.Items.Any(x => Eval(x, counts));
            case Group all:
                return all.Items.All(x => Eval(x, counts));
            default:
                return false;
        }
    }

    private static Node ParseOr(string s, ref int i, int subCount, ref string? why)
    {
        if (ParseTerm(s, ref i, subCount, ref why) is not { } first) { return null!; }
        var items = new List<Node> { first };
        // Holds the first operator at this level so that a later, different one is rejected; it
        // stays null for a lone term.
        char? op = null;
        while (i < s.Length && (s[i] == '&' || s[i] == '|'))
        {
            if (op is not null && op != s[i]) { why = "gemischte Operatoren"; return null!; }
            op = s[i++];
            if (ParseTerm(s, ref i, subCount, ref why) is not { } next) { return null!; }
            items.Add(next);
        }
        // A lone term is returned unwrapped, so no one-item groups arise.
        return items.Count == 1 ? first : new Group(items, op == '&');
    }

    private static Node ParseTerm(string s, ref int i, int subCount, ref string? why)
    {
        if (i >= s.Length) { return null!; }
        if (s[i] == '(')
        {
            i++;
            if (ParseOr(s, ref i, subCount, ref why) is not { } inner) { return null!; }
            if (i >= s.Length || s[i] != ')') { why = "Klammer"; return null!; }
            i++;
            // Zähler auf der Klammer: gilt für die ganze Gruppe.
            if (i < s.Length && (s[i] == '>' || s[i] == '<' || s[i] == '='))
            {
                char op = s[i++];
                int st = i;
                while (i < s.Length && char.IsDigit(s[i])) { i++; }
                // Digits that overflow int make TryParse fail and are reported like a missing
                // counter.
                if (st == i || !int.TryParse(s.AsSpan(st, i - st), out int n)) { why = "Zähler"; return null!; }
                if (i < s.Length && s[i] == ',') { why = "Zusatz hinter dem Zähler"; return null!; }
                // A plain multi-item inner group donates its items as the counted branches, so
                // "(4|5)=1" counts 4 and 5 separately; any other inner node becomes the single
                // branch.
                return new Group(inner is Group { Op: ' ', Count: 0, Items.Count: > 1 } g ? g.Items : [inner], false, op, n);
            }
            return inner;
        }
        int st2 = i;
        while (i < s.Length && char.IsDigit(s[i])) { i++; }
        // Only digits are read, so an index is never negative; an index at or above subCount
        // fails.
        if (st2 == i || !int.TryParse(s.AsSpan(st2, i - st2), out int index) || index >= subCount)
        {
            why = "Teilsignatur"; return null!;
        }
        if (i < s.Length && (s[i] == '>' || s[i] == '<' || s[i] == '='))
        {
            char op = s[i++];
            int st = i;
            while (i < s.Length && char.IsDigit(s[i])) { i++; }
            if (st == i || !int.TryParse(s.AsSpan(st, i - st), out int n)) { why = "Zähler"; return null!; }
            if (i < s.Length && s[i] == ',') { why = "Zusatz hinter dem Zähler"; return null!; }
            return new Sub(index, op, n);
        }
        return new Sub(index, ' ', 0);
    }

    internal static Node ParseExpression(string s, int subCount, out string? why)
    {
        why = null;
        int i = 0;
        // The whole string must be consumed, so leftover text such as a stray ')' fails even after
        // a valid prefix.
        if (ParseOr(s, ref i, subCount, ref why) is { } ast && i == s.Length) { return ast; }
        // ??= keeps a more specific inner reason; empty input or trailing text gets the generic
        // one.
        why ??= "Ausdruck";
        return null!;
    }

    internal abstract record Node;
    internal sealed record Sub(int Index, char Op, int Count) : Node;
    internal sealed record Group(List<Node> Items, bool IsAnd, char Op = ' ', int Count = 0) : Node;
}
