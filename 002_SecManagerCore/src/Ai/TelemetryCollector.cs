/*
 * Reads selected Windows event log entries by running one Get-WinEvent PowerShell query per log
 * and parsing each output line of the form id|time|message into a TelemetryRecord. TelemetryRules
 * then turns records into SecurityEvent values using fixed log/id cases and regular expressions.
 * Evaluate accepts any record sequence, so it does not depend on Read having run.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SecManager.Core.Events;
using SecManager.Core.Util;

namespace SecManager.Core.Ai;

public sealed record TelemetryRecord(string Log, int EventId, DateTime Time, string Message);

/// <summary>Liest ausschließlich bestimmte sicherheitsrelevante Ereignistypen.</summary>
public static class TelemetryCollector
{
    /// <summary>
    /// Evaluate has a case for every id listed here; unlisted ids are never requested.
    /// </summary>
    private static readonly (string Log, int[] Ids)[] Queries =
    [
        ("System", [7045]),
        ("Microsoft-Windows-PowerShell/Operational", [4104]),
        ("Microsoft-Windows-Windows Defender/Operational", [1116, 1117, 5001, 5007]),
        ("Microsoft-Windows-TaskScheduler/Operational", [106]),
    ];

    public static List<TelemetryRecord> Read(TimeSpan window, int maxPerLog = 50)
    {
        var result = new List<TelemetryRecord>();
        foreach (var (log, ids) in Queries)
        {
            // The window is cut to whole minutes, so 90 seconds becomes 1. The cap applies per
            // log, giving at most four times maxPerLog records. Whitespace is collapsed so each
            // message stays on one output line.
            var ps = $"Get-WinEvent -FilterHashtable @{{LogName='{log}';Id={string.Join(',', ids)};StartTime=(Get-Date).AddMinutes(-{(int)window.TotalMinutes})}} -MaxEvents {maxPerLog} -ErrorAction SilentlyContinue | " +
                     "ForEach-Object { '{0}|{1}|{2}' -f $_.Id, $_.TimeCreated.ToString('o'), (($_.Message -replace '\\s+',' ')) }";
            // The first tuple value is discarded; only lines that parse contribute records.
            var (_, output) = Ps.Run(ps, 30);
            foreach (var line in Ps.Lines(output))
            {
                var r = Parse(log, line);
                if (r != null) result.Add(r);
            }
        }
        return result;
    }

    public static TelemetryRecord? Parse(string log, string line)
    {
        // With a limit of three parts, any '|' inside the message stays in the third part.
        var p = line.Split('|', 3);
        // The invariant culture with RoundtripKind reads back the 'o' timestamp format written by
        // the query; a line failing any check yields null and is dropped.
        if (p.Length < 3 || !int.TryParse(p[0], out var id) || !DateTime.TryParse(p[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)) return null;
        return new TelemetryRecord(log, id, t, p[2]);
    }
}

/// <summary>
/// Kurze, feste Regeln über Telemetrie; keine KI, keine freie Meinung.
/// </summary>
public static class TelemetryRules
{
    public const string Source = "Telemetrie";
    private static readonly Regex SuspiciousPath = new(@"(?i)(\\temp\\|\\appdata\\|\\users\\public\\|\\programdata\\[^\\]+\.exe|\\downloads\\)", RegexOptions.Compiled);
    private static readonly Regex Shell = new(@"(?i)\b(cmd(\.exe)?\s*/c|powershell|pwsh|wscript|cscript|mshta|rundll32|regsvr32)\b", RegexOptions.Compiled);
    private static readonly Regex PsBad = new(@"(?i)(-enc(odedcommand)?\s|frombase64string|downloadstring|downloadfile|invoke-expression|\biex\b|-nop\b.*-w\s+hidden|amsiutils|net\.webclient)", RegexOptions.Compiled);

    public static IEnumerable<SecurityEvent> Evaluate(IEnumerable<TelemetryRecord> records)
    {
        foreach (var r in records)
        {
            var m = r.Message ?? "";
            // The 4104 and 5007 cases produce an event only when their pattern matches the
            // message; every other pair falls through to null.
            SecurityEvent? e = (r.Log, r.EventId) switch
            {
                ("System", 7045) => Service(r, m),
                ("Microsoft-Windows-PowerShell/Operational", 4104) when PsBad.IsMatch(m) => New(r, EventLevel.Warning, "Verdächtiger PowerShell-Befehl (Verschleierung/Download)", Cut(m)),
                ("Microsoft-Windows-Windows Defender/Operational", 1116) or ("Microsoft-Windows-Windows Defender/Operational", 1117)
                    => New(r, EventLevel.Critical, "Defender hat Schadsoftware gemeldet", Cut(m)),
                ("Microsoft-Windows-Windows Defender/Operational", 5001) => New(r, EventLevel.Critical, "Defender-Echtzeitschutz wurde ausgeschaltet", Cut(m)),
                ("Microsoft-Windows-Windows Defender/Operational", 5007) when Regex.IsMatch(m, @"(?i)exclusion|ausschluss") => New(r, EventLevel.Warning, "Defender-Einstellung/Ausschluss geändert", Cut(m)),
                ("Microsoft-Windows-TaskScheduler/Operational", 106) => Task(r, m),
                _ => null,
            };
            if (e != null) yield return e;
        }
    }

    private static SecurityEvent Service(TelemetryRecord r, string m)
    {
        // A suspicious path or shell launcher raises a new service from Warning to Critical.
        var hit = SuspiciousPath.IsMatch(m) || Shell.IsMatch(m);
        return New(r, hit ? EventLevel.Critical : EventLevel.Warning,
                   hit ? "Neuer Dienst mit verdächtigem Pfad installiert" : "Neuer Dienst installiert", Cut(m));
    }
    static SecurityEvent Task(TelemetryRecord r, string m)
    { var hit = SuspiciousPath.IsMatch(m) || Shell.IsMatch(m); return New(r, hit ? EventLevel.Warning : EventLevel.Info, "Geplante Aufgabe erstellt", Cut(m)); }
    /// <summary>
    /// Details are capped at 500 characters.
    /// </summary>
    static string Cut(string s) => s.Length <= 500 ? s : s[..500];
    /// <summary>
    /// The identifier is "T-" plus the first 12 hex digits of a SHA-256 hash over log, id, time and
    /// full message, so re-reading the same record gives the same identifier.
    /// </summary>
    static SecurityEvent New(TelemetryRecord r, EventLevel l, string msg, string detail)
        => new(r.Time, l, Source, msg, $"[{r.Log} #{r.EventId}] {detail}",
               "T-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{r.Log}|{r.EventId}|{r.Time:O}|{r.Message}")))[..12]);
}
