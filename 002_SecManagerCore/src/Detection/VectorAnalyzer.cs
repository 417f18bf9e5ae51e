/*
 * Builds a report on how a file behind an alert got onto the machine and what is left of it.
 * Analyze sets a time window around the alert and reads the Defender detections in it. It gathers
 * up to six file paths from the alert evidence and from the detections the alert cites. For each
 * path it asks an IFileProbe about origin, location, running state and nearby files, and matches
 * monitor events and autostart entries to it. The steps are then sorted by phase and time, and one
 * piece of advice is chosen. LocalFileProbe is the default probe and reads the live Windows
 * system.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Runtime.Versioning;
using SecManager.Core.Ai;
using SecManager.Core.Events;
using SecManager.Core.Util;
using EventLog = SecManager.Core.Events.EventLog;

namespace SecManager.Core.Detection;

/// <summary>
/// Ergänzt einen Alarm um den Weg der Datei (Vektor): aus welcher Quelle sie stammt, wo sie
/// liegt, was Defender unternommen hat, ob ein Datenträger beteiligt war und ob noch Spuren
/// geblieben sind. Grundlage dafür ist die Defender-Aufzeichnung, die den Pfad unmittelbar
/// zur Bedrohung nennt.
/// </summary>
public sealed class VectorAnalyzer
{
    /// <summary>
    /// Used for every file lookup; the constructor falls back to LocalFileProbe when no probe is
    /// passed in.
    /// </summary>
    private readonly IFileProbe _probe;
    private readonly EventLog _events;
    /// <summary>
    /// Maps an entry key of the form "prefix|name" to text that is searched for the file path; it
    /// is read only through SafePersistence.
    /// </summary>
    private readonly Func<Dictionary<string, string>> _persistence;
    private readonly Func<IReadOnlyList<DefenderDetection>> _readDetections;

    /// <summary>
    /// The delegates are stored and called again on each Analyze call, so each report reads the
    /// current detections and autostart entries.
    /// </summary>
    public VectorAnalyzer(EventLog events, Func<Dictionary<string, string>> persistence, Func<IReadOnlyList<DefenderDetection>> detections, IFileProbe? probe = null)
    { _events = events; _persistence = persistence; _readDetections = detections; _probe = probe ?? new LocalFileProbe(); }

    /// <summary>Verbindet einen Alarm mit den Beobachtungen rund um den Zeitpunkt der Datei.</summary>
    public VectorReport Analyze(DetectionAlert alert)
    {
        var steps = new List<VectorStep>();
        var traces = new List<string>();
        var facts = new List<string>();

        // Zeitfenster um die beteiligten Zeitpunkte.
        var from = alert.FirstTime <= DateTime.MinValue.AddHours(1) ? DateTime.MinValue : alert.FirstTime.AddMinutes(-30);
        // An unset LastTime leaves the window open at the end.
        var to = alert.LastTime == DateTime.MinValue ? DateTime.MaxValue : alert.LastTime.AddMinutes(30);
        var detections = _readDetections().Where(d => d.Time >= from && d.Time <= to).ToList();

        // Pfade aus Alarm und Defender-Aufzeichnung zusammentragen.
        var paths = new List<string>(alert.EvidenceTexts.SelectMany(AttackDetector.ExtractPaths));
        // A detection adds its resource paths only when the alert evidence holds "DF-" plus its Id
        // (Id 42 gives "DF-42"). Other detections in the window are still used below when one of
        // their resources has the same path.
        foreach (var d in detections.Where(d => alert.EvidenceIds.Contains("DF-" + d.Id)))
            paths.AddRange(d.Resources.Select(r => r.Path));
        // A length of more than 3 drops bare roots such as "C:\". Paths for which IsSelf is true
        // are dropped, duplicates are compared without case, and the first six remaining paths are
        // kept.
        paths = paths.Where(p => p.Length > 3 && !ResponseExecutor.IsSelf(p)).Distinct(StringComparer.OrdinalIgnoreCase)
                     .Take(6).ToList();

        var persistence = SafePersistence();
        var recent = _events.Recent(500);

        // handled is set when Defender handled any of the files and residual when any trace stays
        // open; together they choose the advice at the end.
        var handled = false; var residual = false;

        foreach (var path in paths)
        {
            string name = Path.GetFileName(path);
            var fileHandled = false;
            var fact = _probe.Facts(path);

            // Herkunft: webbasiert markierte Datei ist aus dem Internet geladen worden.
            var url = detections.SelectMany(d => d.Resources)
                .FirstOrDefault(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase) && r.Url is not null)?.Url
                      ?? fact.SourceUrl;
            // A URL from a Defender resource wins over the one in the file's Zone.Identifier. The
            // zone text alone is reported only when neither source gives a URL.
            if (url is not null)
                steps.Add(new(fact.Created, Stage.Delivery, $"„{name}“ wurde aus dem Internet geladen: {Short(url)}"));
            else if (fact.ZoneText is not null)
                steps.Add(new(fact.Created, Stage.Delivery, $"„{name}“ trägt eine Herkunftsmarkierung: {fact.ZoneText}"));

            string? location = Location(path);
            // A removable drive is reported before the folder type. The folder is left out when a
            // URL is known, because the download step already names the origin.
            if (_probe.IsRemovable(path))
                steps.Add(new(fact.Created, Stage.Delivery, $"„{name}“ liegt auf einem USB-Datenträger"));
            else if (location is not null && url is null)
                steps.Add(new(fact.Created, Stage.Delivery, $"„{name}“ liegt {location}"));

            // Hinweise der Überwachungen zu diesem Pfad.
            foreach (var e in recent.Where(e => e.Source is "Downloads" or "USB" or "Dateiwächter" && Mentions(e, path, name)))
                steps.Add(new(e.Time, Stage.Delivery, $"{e.Source}: {e.Message}"));

            // Defender-Aufzeichnung.
            foreach (var d in detections.Where(d => d.Resources.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase))))
            {
                steps.Add(new(d.Time, Stage.Execution,
                    $"Defender erkannte „{d.ThreatName}“ ({d.Outcome})" +
                    (d.Process is null ? "" : $"; beteiligter Prozess: {Path.GetFileName(d.Process)}")));
                // handled counts for the advice; fileHandled suppresses the "still on the
                // computer" trace for this path only.
                if (d.Handled) handled = fileHandled = true;
            }
            // Telemetry events that mention this path or file name become execution steps.
            foreach (var e in recent.Where(e => e.Source == "Telemetrie" && Mentions(e, path, name)))
                steps.Add(new(e.Time, Stage.Execution, e.Message));

            // Autostart/Aufgabe, die auf diese Datei zeigt.
            foreach (var kv in persistence.Where(kv => kv.Value.Contains(path, StringComparison.OrdinalIgnoreCase)))
            {
                // An "Aufgabe|" prefix marks a scheduled task. If the key has no '|', IndexOf
                // gives -1 and the whole key becomes the entry name.
                var kind = kv.Key.StartsWith("Aufgabe|") ? "Geplante Aufgabe" : "Autostart-Eintrag";
                string entry = kv.Key[(kv.Key.IndexOf('|') + 1)..];
                var desc = $"{kind} „{entry}“ verweist auf „{name}“";
                // The step time comes from the first persistence event that names the entry.
                // Without one the time stays null, and the step sorts last in its phase.
                var at = recent.FirstOrDefault(e => e.Source == "Persistenz" && e.Message.Contains(entry, StringComparison.OrdinalIgnoreCase));
                steps.Add(new(at?.Time, Stage.Persistence, desc));
                // An entry pointing at the file counts as an open trace even when the file itself
                // is already gone.
                traces.Add(desc + (fact.Exists ? "" : " (die Datei selbst ist nicht mehr vorhanden, der Eintrag aber noch)"));
                residual = true;
            }

            // Rückstände.
            if (fact.Exists)
            {
                // Only the first 16 hex characters of the SHA-256 are shown.
                string sig = fact.Signature is null ? "" : $", {fact.Signature}";
                facts.Add($"„{name}“: {fact.Size:N0} Bytes{sig}" + (fact.Sha256 is null ? "" : $", SHA-256 {fact.Sha256[..16]}…"));
                if (_probe.IsRunning(path)) { traces.Add($"„{name}“ läuft noch"); residual = true; }
                // Looks for up to 8 other files created within 5 minutes of this file. The current
                // time is used when the creation time is unknown.
                var near = _probe.Neighbors(path, fact.Created ?? DateTime.Now, TimeSpan.FromMinutes(5), 8);
                if (near.Count > 0) facts.Add("Weitere Dateien im selben Ordner zur selben Zeit: " + string.Join(", ", near));
                // A file still present without a handled Defender detection for this path is an
                // open trace.
                if (!fileHandled) { traces.Add($"„{name}“ liegt noch auf dem Rechner"); residual = true; }
            }
        }

        // Schaden am Rechner, der im Alarm selbst genannt wird.
        foreach (var r in alert.Reasons.Where(r => r.StartsWith("Schaden")))
            steps.Add(new(alert.LastTime, Stage.Impact, Regex.Replace(r[("Schaden: ".Length)..], @"\s*\(Gewicht \d+\)", "")));

        // Either wording of the real-time protection reason adds a single evasion step.
        if (alert.Reasons.Any(r => r.Contains("Defender-Echtzeitschutz ist ausgeschaltet") || r.Contains("Echtzeitschutz wurde ausgeschaltet")))
            steps.Add(new(alert.LastTime, Stage.DefenseEvasion, "Der Echtzeitschutz von Defender war ausgeschaltet"));

        // Steps are sorted by phase and then by time, and steps without a time go last in their
        // phase.
        var ordered = steps.Distinct().OrderBy(s => s.Phase).ThenBy(s => s.Time ?? DateTime.MaxValue).ToList();

        // Advice is chosen in priority order: open traces, then Defender handling, then the case
        // with no file paths, and otherwise a general check.
        string next = residual
            ? "Es sind Spuren offen: Entfernen Sie die genannten Einträge bzw. beenden und prüfen Sie die Dateien (Gegenmaßnahmen), am besten nach einer Defender-Prüfung."
            : handled
                ? "Defender hat die Bedrohung behandelt, und SEC fand keine zurückgebliebenen Spuren. Beobachten Sie den Rechner weiter."
                : paths.Count == 0
                    ? "Zu dieser Lage gibt es keine einzelne Datei; bitte die Gründe der Warnung prüfen."
                    : "Lassen Sie die Datei von Defender prüfen und prüfen Sie die Herkunft, bevor Sie sie öffnen.";

        // Traces are made unique because two paths can yield the same text; facts are passed on as
        // collected.
        return new VectorReport(ordered, traces.Distinct().ToList(), facts, next);
    }

    /// <summary>
    /// Any failure of the persistence source, except cancellation or out-of-memory, gives an empty
    /// map, so the analysis goes on without autostart matches.
    /// </summary>
    private Dictionary<string, string> SafePersistence()
    {
        try { return _persistence(); }
        catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException) { return new(); }
    }

    /// <summary>
    /// A file name counts as a match only when it is longer than 4 characters. A name such as
    /// "a.js" (4 characters) must match through the full path.
    /// </summary>
    private static bool Mentions(SecurityEvent e, string path, string name)
        => (e.Message + " " + e.Detail).Contains(path, StringComparison.OrdinalIgnoreCase)
           || (name.Length > 4 && (e.Message + " " + e.Detail).Contains(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The order of checks matters. A path under "\appdata\local\temp\" reports the Temp folder
    /// because that check comes before the general "\appdata\" check.
    /// </summary>
    private static string? Location(string p)
    {
        string l = p.ToLowerInvariant();
        if (l.Contains(@"\downloads\")) return "im Downloadordner";
        if (l.Contains(@"\appdata\local\temp\") || l.Contains(@"\temp\")) return "im Temp-Ordner";
        if (l.Contains(@"\users\public\")) return "im öffentlichen Benutzerordner";
        if (l.Contains(@"\appdata\")) return "im AppData-Ordner";
        if (l.Contains(@"\desktop\")) return "auf dem Desktop";
        return null;
    }

    /// <summary>
    /// URLs longer than 90 characters are cut to 90 and get an ellipsis.
    /// </summary>
    private static string Short(string url) => url.Length <= 90 ? url : url[..90] + "…";
}

/// <summary>Werkzeugkasten auf der echten Windows-Oberfläche.</summary>
[SupportedOSPlatform("windows")]
public sealed partial class LocalFileProbe : IFileProbe
{
    /// <summary>
    /// Reports a missing file as not existing with empty fields. An I/O or access error returns a
    /// fresh existence check with no other details.
    /// </summary>
    public FileFacts Facts(string path)
    {
        try
        {
            if (!File.Exists(path)) return new FileFacts(false, 0, null, null, null, null, null);
            var info = new FileInfo(path);
            string? sha = null;
            // The hash is only computed for files up to 200 MiB (209,715,200 bytes). Sharing with
            // ReadWrite and Delete lets the file be read while another process has it open.
            if (info.Length <= 200L * 1024 * 1024)
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                sha = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            }
            var (zone, url) = Zone(path);
            return new FileFacts(true, info.Length, info.CreationTime, sha, Signature(path), zone, url);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return new FileFacts(File.Exists(path), 0, null, null, null, null, null); }
    }

    /// <summary>Lies die NTFS-Herkunftsmarkierung aus dem alternativen Datenstrom.</summary>
    private static (string? zone, string? url) Zone(string path)
    {
        try
        {
            // Reads the Zone.Identifier alternate data stream. If the stream does not exist, the
            // read throws and the result is (null, null).
            string text = File.ReadAllText(path + ":Zone.Identifier");
            string id = ZoneRx().Match(text).Groups[1].Value;
            string host = HostRx().Match(text).Groups[1].Value;
            string referrer = RefRx().Match(text).Groups[1].Value;
            // Maps the zone digit to a name; any other digit, or no match at all, gives "Zone "
            // plus the digit.
            string zone = id switch { "3" => "Internet", "4" => "eingeschränkte Sites", "2" => "vertrauenswürdige Sites", "1" => "Intranet", _ => "Zone " + id };
            // HostUrl is preferred over ReferrerUrl, and a value is used only when it starts with
            // "http".
            string? url = host.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? host
                        : referrer.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? referrer : null;
            return ("Herkunft " + zone + (url is null ? "" : $" ({url})"), url);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        { return (null, null); }
    }

    /// <summary>Prüft die Authenticode-Signatur über PowerShell.</summary>
    private static string? Signature(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // Only executables, libraries, installers, screensavers and PowerShell scripts are
        // checked; every other type gives null.
        if (ext is not (".exe" or ".dll" or ".msi" or ".scr" or ".ps1")) return null;
        // Every character PowerShell takes as a single quote (' and the typographic ‘ ’ ‚ ‛) is
        // doubled so the path stays inside the PowerShell literal string. The script prints
        // "Status|Subject".
        var (ok, raw) = Ps.Run("$s=Get-AuthenticodeSignature -LiteralPath '" + Regex.Replace(path, "['\u2018\u2019\u201A\u201B]", "$0$0") +
            "' -ErrorAction SilentlyContinue; if($s){ '{0}|{1}' -f $s.Status, $s.SignerCertificate.Subject }", 15);
        if (!ok) return null;
        // Only the first output line is read, as "Status|Subject"; empty output gives null.
        string? line = Ps.Lines(raw).FirstOrDefault();
        if (line is null) return null;
        var parts = line.Split('|', 2);
        // A valid signature is reported with the signer's CN when a subject is present. Any status
        // not listed is passed on as it is.
        return parts[0] switch
        {
            "Valid" => "gültig signiert" + (parts.Length > 1 && parts[1].Length > 0 ? $" ({CommonName(parts[1])})" : ""),
            "NotSigned" => "nicht signiert",
            "UnknownError" or "NotTrusted" => "Signatur nicht vertrauenswürdig",
            _ => "Signatur: " + parts[0],
        };
    }

    /// <summary>
    /// Returns the text after the first "CN=" up to the next comma, or the whole subject when there
    /// is no CN.
    /// </summary>
    private static string CommonName(string subject)
    { var m = Regex.Match(subject, "CN=([^,]+)"); return m.Success ? m.Groups[1].Value : subject; }

    /// <summary>
    /// Compares each process's main module path with the file without case. Processes whose module
    /// cannot be read are skipped, and each Process object is disposed.
    /// </summary>
    public bool IsRunning(string path)
    {
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                try { if (string.Equals(p.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase)) return true; }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                finally { p.Dispose(); }
            }
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        return false;
    }

    /// <summary>
    /// A relative path has an empty root and gives false, as does a root rejected by DriveInfo.
    /// </summary>
    public bool IsRemovable(string path)
    {
        try
        {
            string? root = Path.GetPathRoot(path);
            return root is { Length: > 0 } && new DriveInfo(root).DriveType == DriveType.Removable;
        }
        catch (Exception e) when (e is ArgumentException or IOException) { return false; }
    }

    /// <summary>
    /// Lists names of files in the same folder, other than the file itself, whose creation time
    /// lies within the window on either side of the given time. Files whose time cannot be read are
    /// skipped, and at most max names are returned.
    /// </summary>
    public IReadOnlyList<string> Neighbors(string path, DateTime around, TimeSpan window, int max)
    {
        try
        {
            string? dir = Path.GetDirectoryName(path);
            if (dir is null || !Directory.Exists(dir)) return Array.Empty<string>();
            return Directory.EnumerateFiles(dir).Where(f => !string.Equals(f, path, StringComparison.OrdinalIgnoreCase))
                .Where(f =>
                {
                    try { var dt = File.GetCreationTime(f) - around; return Math.Abs(dt.TotalSeconds) <= window.TotalSeconds; }
                    catch (IOException) { return false; }
                })
                .Take(max).Select(Path.GetFileName).Where(n => n is not null).Select(n => n!).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Captures a single digit, so a zone id with more digits is cut to its first digit.
    /// </summary>
    [GeneratedRegex(@"ZoneId=(\d)")] private static partial Regex ZoneRx();
    [GeneratedRegex(@"HostUrl=(\S+)")] private static partial Regex HostRx();
    [GeneratedRegex(@"ReferrerUrl=(\S+)")] private static partial Regex RefRx();
}
