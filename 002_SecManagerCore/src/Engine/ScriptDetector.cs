/*
 * Applies a fixed list of case-insensitive regex rules to script files chosen by extension, after
 * decoding the file head as text. A rule fires only if every one of its patterns matches somewhere
 * in the text. Its patterns therefore need not share a line or appear in order. Each rule that
 * fires adds its name and score as a heuristic finding.
 */
using System.Text;
using System.Text.RegularExpressions;
namespace SecManager.Core.Engine;

/// <summary>
/// Heuristik für Skriptdateien (PowerShell, VBS, JS, HTA, Batch): Bewertung
/// bekannter Missbrauchsmuster wie kodierte Befehle, Download-Cradles,
/// Ausführungsrichtlinien-Umgehung, AMSI-Bypass und Defender-Manipulation.
/// Der Score ist bewusst grob; er ist ein Warnindiz, kein Beweis.
/// </summary>
public sealed class ScriptDetector : IDetector
{
    /// <summary>
    /// The default HashSet comparer is ordinal and case-sensitive, so ctx.Extension must match
    /// these lower-case entries exactly, including the leading dot.
    /// </summary>
    private static readonly HashSet<string> Exts = new()
        { ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta", ".bat", ".cmd" };

    private static Regex R(string p) => new(p, RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private sealed record Rule(string Name, int Score, Regex[] All);

    private static readonly Rule[] Rules =
    [
        new("PowerShell mit kodiertem Befehl", 35, [R(@"-e(nc(odedcommand)?)?\s+[A-Za-z0-9+/=]{60,}")]),
        new("Base64-Entschlüsselung mit Ausführung", 40, [R(@"FromBase64String"), R(@"\b(iex|invoke-expression)\b")]),
        new("Nachladen und Ausführen von Code", 45, [R(@"downloadstring|downloadfile|invoke-webrequest|net\.webclient|start-bitstransfer"),
                                                    R(@"\b(iex|invoke-expression)\b")]),
        new("Versteckt mit umgangener Ausführungsrichtlinie", 30, [R(@"-w(indowstyle)?\s+hidden"), R(@"-(ep|executionpolicy)\s+bypass")]),
        new("AMSI-Umgehung", 60, [R(@"amsiutils|amsiinitfailed")]),
        new("Defender-Schutz wird abgeschaltet/ausgenommen", 50, [R(@"(set|add)-mppreference[^\r\n]*(disablerealtimemonitoring|exclusionpath)")]),
        new("Skript-Downloader (ADODB/XMLHTTP)", 45, [R(@"adodb\.stream"), R(@"")]),
        new("Datei-Download über Systemprogramm", 40, [R(@"certutil[^\r\n]*-urlcache|bitsadmin[^\r\n]*/transfer")]),
        new("Löschen der Schattenkopien (Ransomware-Muster)", 70, [R(@"vssadmin(\.exe)?\s+delete\s+shadows|wbadmin\s+delete")]),
        new("Windows-Wiederherstellung wird abgeschaltet", 60, [R(@"bcdedit[^\r\n]*recoveryenabled\s+no")]),
        new("Ereignisprotokoll wird gelöscht", 35, [R(@"wevtutil(\.exe)?\s+cl\b")]),
        new("Autostart-Eintrag per Skript", 30, [R(@"reg(\.exe)?\s+add[^\r\n]*\\currentversion\\run")]),
    ];

    public IEnumerable<Detection> Inspect(FileContext ctx)
    {
        if (!Exts.Contains(ctx.Extension)) return [];
        string text;
        // detectEncodingFromByteOrderMarks is true, so a BOM at the start of the head overrides
        // the UTF-8 default.
        using (var sr = new StreamReader(new MemoryStream(ctx.Head), Encoding.UTF8, true))
            text = sr.ReadToEnd();

        // ToList runs every rule before returning, so the caller gets a finished list rather than
        // a deferred query.
        return Rules.Where(r => r.All.All(rx => rx.IsMatch(text)))
                    .Select(r => new Detection("Heuristik", r.Name, r.Score)).ToList();
    }
}
