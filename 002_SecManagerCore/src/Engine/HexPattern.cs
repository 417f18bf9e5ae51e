/*
 * Translates a YARA-style hex string into literal, alternative and gap elements plus an anchor,
 * then tests those elements at a given file offset by backtracking. Parse returns null with a
 * reason in unsupported for anything it cannot translate exactly. The anchor is a run of fully
 * fixed bytes, and PrefixLength is its fixed distance from the pattern start. TrailingMin keeps
 * the minimum of the trailing gaps that Parse removes. MatchAt matches from one start offset under
 * a step budget and checks that TrailingMin bytes remain after the match.
 */
using System.Globalization;

namespace SecManager.Core.Engine;

/// <summary>
/// YARA-Hexmuster, so weit es für ein brauchbares Vorfilter reicht. Was nicht sicher
/// übersetzt werden kann, lässt <see cref="Parse"/> scheitern – die Regel bleibt dann
/// rein interpretativ und wird bei keinem Fund behauptet. Niemals ein Muster „versteinern“.
/// </summary>
public sealed class HexPattern
{
    public abstract record El;
    /// <summary>
    /// Value and Mask have equal length; mask 0xF0 checks only the high nibble, and 0x00 accepts
    /// any byte.
    /// </summary>
    public sealed record Lit(byte[] Value, byte[] Mask) : El       // Maske 255 = Bit muss passen
    {
        public int Length => Value.Length;
    }
    public sealed record Alt(Lit[] Options) : El;
    /// <summary>
    /// After Parse a Gap is never the first or the last element, which MatchFrom relies on when it reads
    /// Elements[i + 1].
    /// </summary>
    public sealed record Gap(int Min, int Max) : El;               // Max = -1 unbegrenzt

    /// <summary>
    /// The budget is shared by one MatchAt call across all recursion and fast-path searches;
    /// running out reports no match.
    /// </summary>
    public const int MaxSteps = 50_000;

    public IReadOnlyList<El> Elements { get; }
    public byte[] Anchor { get; }
    public int PrefixLength { get; }
    public int TrailingMin { get; }

    private HexPattern(List<El> els, byte[] anchor, int prefix, int trailing)
    {
        Elements = els; Anchor = anchor; PrefixLength = prefix; TrailingMin = trailing;
    }

    public static HexPattern? Parse(string hex, out string? unsupported,
                                    bool ignoreCase = false, bool wide = false)
    {
        unsupported = null;
        var els = new List<El>();
        var cur = new List<(byte v, byte m)>();
        void Flush()
        {
            if (cur.Count > 0) { els.Add(new Lit(cur.Select(p => p.v).ToArray(), cur.Select(p => p.m).ToArray())); cur.Clear(); }
        }

        int i = 0;
        while (i < hex.Length)
        {
            char ch = hex[i];
            if (ch == '(')
            {
                if (i > 0 && hex[i - 1] == '!') { unsupported = "Negation"; return null; }
                int end = hex.IndexOf(')', i);
                if (end < 0) { unsupported = "Klammer"; return null; }
                string content = hex[(i + 1)..end];
                if (content is "B" or "L" or "W" || content.Length == 0) { unsupported = "Wortgrenze"; return null; }
                var opts = new List<Lit>();
                foreach (string part in content.Split('|'))
                {
                    // Options must be whole hex bytes, so wildcards, nested brackets or an empty
                    // option such as '(AA|)' end parsing.
                    if (part.Length == 0 || part.Length % 2 != 0 || !part.All(Uri.IsHexDigit)) { unsupported = "Alternative"; return null; }
                    byte[] v = Convert.FromHexString(part);
                    opts.Add(new Lit(v, Enumerable.Repeat((byte)0xFF, v.Length).ToArray()));
                }
                if (opts.Count > 32) { unsupported = "zu viele Alternativen"; return null; }
                Flush(); els.Add(new Alt(opts.ToArray()));
                i = end + 1;
                continue;
            }
            if (ch == '{')
            {
                int end = hex.IndexOf('}', i);
                if (end < 0) { unsupported = "Klammer"; return null; }
                string body = hex[(i + 1)..end];
                int min, max;
                int dash = body.IndexOf('-');
                // '{4}' gives Gap(4, 4); with a dash an empty side means 0 or unbounded, so '{2-}'
                // gives Gap(2, -1). NumberStyles.None rejects signs and spaces.
                if (dash < 0)
                {                                               // fester Sprung {N}
                    if (!int.TryParse(body, NumberStyles.None, CultureInfo.InvariantCulture, out min)) { unsupported = "Lücke"; return null; }
                    max = min;
                }
                else
                {
                    string a = body[..dash], b = body[(dash + 1)..];
                    min = 0; max = -1;
                    if (a.Length > 0 && !int.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out min)) { unsupported = "Lücke"; return null; }
                    if (b.Length > 0 && !int.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out max)) { unsupported = "Lücke"; return null; }
                    if (max >= 0 && max < min) { unsupported = "Lücke"; return null; }
                }
                if (min > 1_000_000 || max > 1_000_000) { unsupported = "Lücke zu groß"; return null; }
                Flush(); els.Add(new Gap(min, max));
                i = end + 1;
                continue;
            }
            if (ch == '*') { Flush(); els.Add(new Gap(0, -1)); i++; continue; }
            // A '?' nibble adds 0 to the value and clears its half of the mask, so '4?' gives 0x40
            // with mask 0xF0; any other character, including a space or a lone final digit, falls
            // through to the rejection below.
            if (i + 1 < hex.Length && IsHexOrQ(ch) && IsHexOrQ(hex[i + 1]))
            {
                int hiNib = ch == '?' ? 0 : Nib(ch), loNib = hex[i + 1] == '?' ? 0 : Nib(hex[i + 1]);
                byte m = (byte)((ch == '?' ? 0 : 0xF0) | (hex[i + 1] == '?' ? 0 : 0x0F));
                cur.Add(((byte)((hiNib << 4) | loNib), m));
                i += 2;
                continue;
            }
            unsupported = ch is '[' ? "Bereich" : ch is '!' ? "Negation" : "Zeichen";
            return null;
        }
        Flush();
        if (wide || ignoreCase)                                 // UTF-16LE (jedes zweite Byte 0x00) und ASCII ohne Groß/Klein
        {
            for (int k = 0; k < els.Count; k++)
            {
                El e = els[k];
                if (e is Gap && wide) { unsupported = "weit mit Lücke"; return null; }
                if (e is not Lit and not Alt) continue;
                if (e is Lit lit) { Lit? t = Transform(lit, ignoreCase, wide); if (t == null) { unsupported = "Halbbyte mit Groß/Klein"; return null; } els[k] = t; }
                else
                {
                    var alt = (Alt)e;
                    var subs = new Lit[alt.Options.Length];
                    for (int j = 0; j < subs.Length; j++) { subs[j] = Transform(alt.Options[j], ignoreCase, wide)!; if (subs[j] == null) { unsupported = "Halbbyte mit Groß/Klein"; return null; } }
                    els[k] = new Alt(subs);
                }
            }
        }
        int trailing = 0;
        // Only the minimum of trailing gaps matters, e.g. a final '{4-8}' leaves TrailingMin 4 for
        // MatchAt's end check.
        while (els.Count > 0 && els[^1] is Gap tg) { trailing += tg.Min; els.RemoveAt(els.Count - 1); }  // nachgestelltes .* ist für die Suche wirkungslos
        // Only an unbounded leading gap can be dropped without narrowing where a match may start;
        // '{2}' or '{0-5}' in front is refused.
        while (els.Count > 0 && els[0] is Gap g0)                                                        // eine führende Lücke ergibt als Anker 0 Byte
        {
            if (g0.Min != 0 || g0.Max != -1) { unsupported = "führende Lücke"; return null; }
            els.RemoveAt(0);
        }
        if (els.Count == 0) { unsupported = "leer"; return null; }

        // am besten gestreute Folge aus festen Bytes suchen, die in einem Stück
        // vorhanden sein MUSS. Ein deterministisches Prefix davor zählt mit.
        byte[]? bestA = null; int bestFixed = -1, bestPrefix = 0;
        // pxAcc is the current element's offset from the pattern start. Once an Alt with unequal
        // option lengths or a variable Gap passes, stillFixed turns false and no later run can
        // become the anchor.
        int pxAcc = 0, run = 0; bool stillFixed = true;         // keine deterministische Länge mehr danach → Prefix steht fest
        foreach (El el in els)
        {
            if (el is Lit l)
            {
                run = 0;
                // j runs one past the end so that a run reaching the literal's end is also scored;
                // a partly masked byte likewise closes the run.
                for (int j = 0; j <= l.Length; j++)
                {
                    bool full = j < l.Length && l.Mask[j] == 0xFF;   // nur 0xFF – Halbbyte ausgenommen
                    if (full) { run++; continue; }
                    if (run >= 4 && stillFixed)
                    {
                        int rs = j - run;
                        int rBest = -1, sBest = -1;
                        // Each 4-byte window scores distinct*10 + good, where good counts bytes
                        // other than 00, 90, CC and FF. For example, 4D 5A 90 00 scores 4*10 + 2 =
                        // 42, while 00 00 00 01 fails distinct >= 3.
                        for (int s0 = rs; s0 + 4 <= j; s0++)
                        {
                            var win = l.Value.AsSpan(s0, 4);
                            int distinct = win.ToArray().Distinct().Count();
                            int good = 0;
                            foreach (byte bt in win)
                                if (bt is not (0x00 or 0x90 or 0xCC or 0xFF)) good++;
                            int score = distinct * 10 + good;
                            if (distinct >= 3 && good >= 2 && score > rBest)
                            { rBest = score; sBest = s0; }
                        }
                        // A window must beat every earlier run's best score, so ties keep the
                        // earliest; the anchor spans from the window start to the run's end,
                        // capped at 16 bytes.
                        if (sBest >= 0 && rBest > bestFixed)
                        {
                            bestFixed = rBest;
                            int maxLen = Math.Min(j - sBest, 16);
                            bestA = l.Value[sBest..(sBest + maxLen)]; bestPrefix = pxAcc + sBest;
                        }
                    }
                    run = 0;
                }
                pxAcc += l.Length;
            }
            else if (el is Alt a)
            {
                // alle Alternativen gleich lang → Prefix bleibt planbar
                if (a.Options.Select(o => o.Length).Distinct().Count() == 1) pxAcc += a.Options[0].Length;
                else stillFixed = false;
            }
            else if (el is Gap g)
            {
                if (g.Min == g.Max) pxAcc += g.Min;
                else stillFixed = false;
            }
        }
        if (bestA == null) { unsupported = "kein spezifischer Anker"; return null; }
        return new HexPattern(els, bestA, bestPrefix, trailing);
    }

    /// <summary>
    /// Works on copies of the value and mask. With ignoreCase, bit 0x20 is set on bytes in the
    /// ASCII letter ranges, giving the lower-case value, and null is returned for such a byte under
    /// a partial mask. With wide, each byte is followed by a fully masked 0x00, so 41 42 becomes 41
    /// 00 42 00.
    /// </summary>
    private static Lit? Transform(Lit l, bool ignoreCase, bool wide)
    {
        byte[] v = (byte[])l.Value.Clone(), msk = (byte[])l.Mask.Clone();
        if (ignoreCase)
            for (int j = 0; j < v.Length; j++)
                if ((v[j] is >= (byte)'a' and <= (byte)'z') || (v[j] is >= (byte)'A' and <= (byte)'Z'))
                {
                    if (msk[j] != 0xFF) return null;        // Halbbyte: Groß/Klein nicht bildbar
                    v[j] |= 0x20;
                }
        if (!wide) return new Lit(v, msk);
        var nv = new byte[v.Length * 2]; var nm = new byte[v.Length * 2];
        for (int j = 0; j < v.Length; j++) { nv[2 * j] = v[j]; nm[2 * j] = msk[j]; nv[2 * j + 1] = 0; nm[2 * j + 1] = 0xFF; }
        return new Lit(nv, nm);
    }

    private static bool IsHexOrQ(char c) => c == '?' || Uri.IsHexDigit(c);
    private static int Nib(char c) => Convert.ToInt32(c.ToString(), 16);

    /// <summary>Versucht das Muster ab <paramref name="start"/> bis zum Dateiende zu legen.</summary>
    public bool MatchAt(byte[] d, int len, int start)
    {
        if (start < 0) return false;
        int steps = 0;
        // Each call gets a fresh step count, and the match must leave TrailingMin bytes before
        // len: end 90 with TrailingMin 4 fails for len 93.
        return MatchFrom(0, start, d, len, ref steps, out int end) && end + TrailingMin <= len;
    }

    /// <summary>
    /// Matches element i at pos and recurses for the rest; end receives the position after the last
    /// element of the first complete match.
    /// </summary>
    private bool MatchFrom(int i, int pos, byte[] d, int n, ref int steps, out int end)
    {
        end = pos;
        if (++steps > MaxSteps) return false;
        if (i == Elements.Count) { end = pos; return true; }
        switch (Elements[i])
        {
            case Lit l:
                return pos + l.Length <= n && Eq(d, pos, l) && MatchFrom(i + 1, pos + l.Length, d, n, ref steps, out end);
            case Alt a:
                // Options are tried in listed order, and the first one whose remainder also
                // matches wins.
                foreach (Lit l in a.Options)
                    if (pos + l.Length <= n && Eq(d, pos, l) && MatchFrom(i + 1, pos + l.Length, d, n, ref steps, out end)) return true;
                return false;
            case Gap g:
            {
                // The gap may end anywhere from pos+Min up to pos+Max, or up to n when unbounded,
                // and shorter gaps are tried first.
                int lo = pos + g.Min;
                if (lo > n) return false;
                int hi = g.Max < 0 ? n : Math.Min(n, pos + g.Max);
                // When the next element is a fully masked literal, the loop searches for it
                // instead of stepping byte by byte. The span holds any copy starting at or before
                // hi, and no hit means no later offset can match. After a failed recursion, j++
                // resumes just past the hit.
                if (Elements[i + 1] is Lit nx && nx.Mask.All(m => m == 0xFF))
                {                                               // Schnellpfad: nächstes Muster im Fenster finden
                    for (int j = lo; j <= hi; j++)
                    {
                        if (++steps > MaxSteps) return false;
                        int idx = d.AsSpan(j, Math.Min(n - j, hi - j + nx.Length)).IndexOf(nx.Value);
                        if (idx < 0) return false;
                        j += idx; if (j > hi) return false;
                        if (MatchFrom(i + 1, j, d, n, ref steps, out end)) return true;
                    }
                    return false;
                }
                for (int j = lo; j <= hi; j++)
                    if (MatchFrom(i + 1, j, d, n, ref steps, out end)) return true;
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Compares only masked bits, so value 0x40 with mask 0xF0 accepts 0x4A. It does no bounds
    /// check and relies on callers testing pos + length &lt;= n, with n no larger than d.Length.
    /// </summary>
    private static bool Eq(byte[] d, int pos, Lit l)
    {
        for (int k = 0; k < l.Value.Length; k++)
            if ((d[pos + k] & l.Mask[k]) != (l.Value[k] & l.Mask[k])) return false;
        return true;
    }
}
