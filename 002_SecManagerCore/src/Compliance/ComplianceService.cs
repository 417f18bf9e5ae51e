/*
 * Runs a fixed catalog of security checks against the local machine and turns the outcome into a
 * report, event-log entries, HTML or CSV. Run chooses the Windows path or hands collection and
 * evaluation to LinuxCompliance. On Windows, Facts.Collect gathers raw values once through a
 * single PowerShell script plus registry reads, and Evaluate maps each catalog entry to Pass, Fail
 * or Unknown against the policy limits. Checks listed in the policy's DisabledChecks become
 * Skipped without being evaluated. The latest report is kept in LastReport, and Log keeps the
 * _reported set across calls so repeated runs log a failure once until it clears.
 */
using System.Security.Principal;
using SecManager.Core.Util;
using Reg = SecManager.Core.Integrity.Reg;
using Microsoft.Win32;

namespace SecManager.Core.Compliance;

public sealed class ComplianceService
{
    /// <summary>Vordefinierter Prüfkatalog (Basis).</summary>
    public static CheckDef[] Catalog => System.OperatingSystem.IsWindows()
        ? WindowsCatalog
        : SecManager.Core.Linux.LinuxCompliance.Catalog;

    /// <summary>
    /// Entries are positional: the id that Evaluate switches on, then title, category, weight and
    /// remedy. Log treats a weight of 3 or more as a warning. Run selects over this array in order,
    /// so the catalog order is also the row order of every report.
    /// </summary>
    private static readonly CheckDef[] WindowsCatalog = new CheckDef[]
    {
        new("FW", "Windows-Firewall aktiv", "Netzwerk", 3, "Firewall für alle Profile einschalten."),
        new("AV", "Virenschutz aktiv", "Schutz", 3, "Windows Defender oder ein anderes Virenschutzprogramm aktivieren."),
        new("AVAGE", "Virensignaturen aktuell", "Schutz", 2, "Signaturen aktualisieren."),
        new("UAC", "Benutzerkontensteuerung (UAC) an", "System", 3, "UAC in den Windows-Einstellungen einschalten."),
        new("BITLOCKER", "Systemlaufwerk verschlüsselt", "Daten", 3, "BitLocker bzw. Geräteverschlüsselung aktivieren."),
        new("LOCK", "Automatische Bildschirmsperre", "System", 2, "Bildschirmschoner mit Anmeldung oder Richtlinie für Sperre bei Inaktivität setzen."),
        new("SECBOOT", "Secure Boot aktiv", "System", 2, "Secure Boot im UEFI/BIOS aktivieren."),
        new("RDP", "Remotedesktop aus oder mit NLA", "Netzwerk", 2, "Remotedesktop ausschalten oder Authentifizierung auf Netzwerkebene verlangen."),
        new("GUEST", "Gastkonto deaktiviert", "Konten", 1, "Gastkonto deaktivieren."),
        new("ADMINS", "Wenige lokale Administratoren", "Konten", 2, "Nicht benötigte Mitglieder aus der Gruppe Administratoren entfernen."),
        new("UPDATE", "Windows-Updates aktuell", "System", 2, "Windows Update ausführen."),
    };

    /// <summary>
    /// Assigned by every call to Run on both platform paths; stays null until the first run.
    /// </summary>
    public ComplianceReport? LastReport { get; private set; }

    // ---------------------------------------------------------------

    public ComplianceReport Run(CompliancePolicy policy)
    {
        // Off Windows, the facts and the per-check rules come from LinuxCompliance, but disabled
        // checks are skipped in exactly the same way as on the Windows path below.
        if (!System.OperatingSystem.IsWindows())
        {
            var lin = SecManager.Core.Linux.LinuxCompliance.Collect();
            var linres = Catalog.Select(def => policy.DisabledChecks.Contains(def.Id)
                ? new CheckResult(def, CheckStatus.Skipped, "Laut Richtlinie nicht geprüft.")
                : SecManager.Core.Linux.LinuxCompliance.Evaluate(def, lin, policy)).ToList();
            return LastReport = new ComplianceReport(System.DateTime.Now, policy.Name, linres);
        }
        // Facts are collected once up front, so every check in a run sees the same snapshot and
        // the PowerShell script runs only once per report.
        var f = Facts.Collect();
        var results = Catalog.Select(def => policy.DisabledChecks.Contains(def.Id)
            ? new CheckResult(def, CheckStatus.Skipped, "Laut Richtlinie nicht geprüft.")
            : Evaluate(def, f, policy)).ToList();
        return LastReport = new ComplianceReport(System.DateTime.Now, policy.Name, results);
    }

    /// <summary>Nur neu hinzugekommene Verstöße ins Ereignisprotokoll.</summary>
    private readonly HashSet<string> _reported = new();

    /// <summary>
    /// A failure is logged only when its id-plus-detail key is new to _reported. Because the key
    /// includes the detail text, a changed detail such as a larger signature age counts as a new
    /// failure and is logged again. Keys whose failure is absent from this report are then dropped,
    /// so a problem that clears and later returns is logged anew. The summary line is written on
    /// every call.
    /// </summary>
    public void Log(ComplianceReport r, SecManager.Core.Events.EventLog log)
    {
        // HashSet.Add inside the filter both tests and records the key in one step; weight 3 or
        // more becomes a warning, lower weights info.
        foreach (var x in r.Results.Where(x => x.Status == CheckStatus.Fail && _reported.Add(x.Def.Id + "|" + x.Detail)))
            log.Write(x.Def.Weight >= 3 ? SecManager.Core.Events.EventLevel.Warning : SecManager.Core.Events.EventLevel.Info,
                "Compliance", "Nicht erfüllt: " + x.Def.Title, x.Detail);
        // Problem behoben -> Merker entfernen
        _reported.RemoveWhere(k => !r.Results.Any(x => x.Status == CheckStatus.Fail && (x.Def.Id + "|" + x.Detail) == k));
        log.Write(SecManager.Core.Events.EventLevel.Info, "Compliance",
            $"Compliance-Prüfung „{r.PolicyName}“: {r.Score} % ({r.Failed} nicht erfüllt, {r.UnknownCount} nicht ermittelbar)");
    }

    // ---------------------------------------------------------------

    private static CheckResult Evaluate(CheckDef d, Facts f, CompliancePolicy p)
    {
        // Local helpers bind the current definition, so each switch arm only supplies its detail
        // text.
        CheckResult Pass(string t) => new(d, CheckStatus.Pass, t);
        CheckResult Fail(string t) => new(d, CheckStatus.Fail, t);
        // UPDATE compares days counted from today: the date comes back at midnight, so a last
        // update ten days ago gives exactly 10 and passes under a 30-day limit. Ids without an arm
        // fall to the default and come back Unknown instead of throwing.
        CheckResult Unk(string t) => new(d, CheckStatus.Unknown, t);

        // An empty firewall map means no profile line was parsed, which is Unknown; every profile
        // reporting false is named in the failure. AV passes on active Defender or any active
        // non-Defender product, and fails when Defender is known off with no other product. LOCK
        // first accepts a policy inactivity timeout between 1 and the limit; 900 s against a 600 s
        // limit falls through to the screen saver, which then needs active, secure and an in-range
        // timeout. RDP passes when connections are denied or NLA is 1; a readable deny flag with
        // no NLA value fails.
        return d.Id switch
        {
            "FW" => f.Firewall.Count == 0 ? Unk("Status nicht lesbar.")
                : f.Firewall.Where(x => !x.Value).Select(x => x.Key).ToList() is { Count: > 0 } off
                    ? Fail("Aus für: " + string.Join(", ", off)) : Pass("Alle Profile aktiv."),

            "AV" => f.DefenderRealtime is null && f.OtherAv.Count == 0 ? Unk("Virenschutz-Status nicht lesbar.")
                : f.DefenderRealtime == true ? Pass("Windows Defender aktiv.")
                : f.OtherAv.Count > 0 ? Pass("Aktiv: " + string.Join(", ", f.OtherAv))
                : Fail("Kein aktiver Virenschutz gefunden."),

            "AVAGE" => f.DefenderAge is null ? Unk("Signaturalter nicht lesbar (anderer Virenschutz?).")
                : f.DefenderAge <= p.MaxSignatureAgeDays ? Pass($"{f.DefenderAge} Tag(e) alt.")
                : Fail($"{f.DefenderAge} Tage alt (Grenze {p.MaxSignatureAgeDays})."),

            "UAC" => f.Uac switch { 1 => Pass("An."), 0 => Fail("UAC ist ausgeschaltet."), _ => Unk("Nicht lesbar.") },

            "BITLOCKER" => f.BitLocker switch
            {
                1 => Pass("Geschützt."),
                2 => Fail("Nicht geschützt."),
                null => Unk("Ohne Administratorrechte nicht eindeutig lesbar."),
                _ => Unk($"Unklarer Status ({f.BitLocker}).")
            },

            "LOCK" => f.InactivityTimeout is int to && to > 0 && to <= p.MaxScreenLockSeconds
                      ? Pass($"Sperre nach {f.InactivityTimeout} s (Richtlinie).")
                      : (f.ScreenSaverActive && f.ScreenSaverSecure && f.ScreenSaverTimeout is int st && st > 0 && st <= p.MaxScreenLockSeconds
                         ? Pass($"Bildschirmschoner mit Anmeldung nach {f.ScreenSaverTimeout} s.")
                         : Fail($"Keine automatische Sperre innerhalb von {p.MaxScreenLockSeconds} s gefunden.")),

            "SECBOOT" => f.SecureBoot switch { 1 => Pass("Aktiv."), 0 => Fail("Ausgeschaltet."), _ => Unk("Nicht ermittelbar (kein UEFI?).") },

            "RDP" => f.RdpDeny is null ? Unk("Nicht lesbar.")
                : f.RdpDeny == 1 ? Pass("Remotedesktop ist aus.")
                : f.RdpNla == 1 ? Pass("Aktiv, aber mit NLA.")
                : Fail("Remotedesktop aktiv ohne NLA."),

            "GUEST" => f.GuestEnabled is null ? Unk("Nicht lesbar.")
                : f.GuestEnabled == true ? Fail("Gastkonto ist aktiv.") : Pass("Deaktiviert."),

            "ADMINS" => f.AdminCount is null ? Unk("Nicht lesbar.")
                : f.AdminCount <= p.MaxLocalAdmins ? Pass($"{f.AdminCount} Administrator(en).")
                : Fail($"{f.AdminCount} Administratoren (Grenze {p.MaxLocalAdmins})."),

            "UPDATE" => f.LastUpdate is null ? Unk("Letztes Update nicht ermittelbar.")
                : (DateTime.Today - f.LastUpdate.Value).TotalDays <= p.MaxUpdateAgeDays
                    ? Pass($"Letztes Update vom {f.LastUpdate:dd.MM.yyyy}.")
                    : Fail($"Letztes Update vom {f.LastUpdate:dd.MM.yyyy} ({(int)(DateTime.Today - f.LastUpdate.Value).TotalDays} Tage, Grenze {p.MaxUpdateAgeDays})."),

            _ => Unk("Unbekannte Prüfung.")
        };
    }

    /// <summary>
    /// Raw values read on Windows. A null field means the value could not be read, which Evaluate
    /// reports as Unknown; the two screen-saver flags instead default to false.
    /// </summary>
    private sealed class Facts
    {
        public Dictionary<string, bool> Firewall = new();
        public bool? DefenderRealtime; public int? DefenderAge;
        public List<string> OtherAv = new();
        public int? BitLocker;
        public bool? GuestEnabled;
        public int? AdminCount;
        public DateTime? LastUpdate;
        public int? Uac, SecureBoot, RdpDeny, RdpNla;
        public int? InactivityTimeout, ScreenSaverTimeout;
        public bool ScreenSaverActive, ScreenSaverSecure;

        public static Facts Collect()
        {
            var f = new Facts();

            // Each probe prints tag|value lines, so one PowerShell call returns all facts. Probes
            // that fail print nothing, because of try/catch or SilentlyContinue, and leave the
            // matching field null. The guest account is matched by the well-known RID 501 and the
            // administrators by the built-in group SID S-1-5-32-544. The update date is the newer
            // of the latest hotfix install and the latest Windows Update client event with Id 19.
            var cmd =
                "Get-NetFirewallProfile | ForEach-Object { 'FW|' + $_.Name + '|' + $_.Enabled };" +
                "$m = Get-MpComputerStatus -ErrorAction SilentlyContinue; if ($m) { 'DEFRT|' + $m.RealTimeProtectionEnabled; 'DEFAGE|' + $m.AntivirusSignatureAge };" +
                "Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntivirusProduct -ErrorAction SilentlyContinue | ForEach-Object { 'AVP|' + $_.displayName + '|' + $_.productState };" +
                "try { 'BL|' + (New-Object -ComObject Shell.Application).NameSpace($env:SystemDrive + '\\').Self.ExtendedProperty('System.Volume.BitLockerProtection') } catch {};" +
                "Get-LocalUser -ErrorAction SilentlyContinue | Where-Object { $_.SID.Value -like '*-501' } | ForEach-Object { 'GUEST|' + $_.Enabled };" +
                "try { 'ADMINS|' + (Get-LocalGroupMember -SID S-1-5-32-544 -ErrorAction Stop | Measure-Object).Count } catch {};" +
                "$a = (Get-HotFix | Where-Object InstalledOn | Sort-Object InstalledOn -Descending | Select-Object -First 1).InstalledOn; " +
                "$b = (Get-WinEvent -FilterHashtable @{LogName='System';ProviderName='Microsoft-Windows-WindowsUpdateClient';Id=19} -MaxEvents 1 -ErrorAction SilentlyContinue).TimeCreated; " +
                "$u = @($a,$b) | Where-Object { $_ } | Sort-Object -Descending | Select-Object -First 1; if ($u) { 'UPD|' + $u.ToString('yyyy-MM-dd') }";
            var (_, text) = Ps.Run(cmd, 40);
            foreach (var line in Ps.Lines(text))
            {
                // The tag comes first; the length guards in each case ignore truncated lines, and
                // unknown tags match no case and are dropped.
                var p = line.Split('|');
                switch (p[0])
                {
                    // Profile names are keys, so a repeated profile overwrites rather than
                    // duplicates; any value other than the literal True counts as off.
                    case "FW" when p.Length >= 3: f.Firewall[p[1]] = p[2] == "True"; break;
                    case "DEFRT" when p.Length >= 2: f.DefenderRealtime = p[1] == "True"; break;
                    case "DEFAGE" when p.Length >= 2 && int.TryParse(p[1], out var a): f.DefenderAge = a; break;
                    // A product is listed only when its name lacks Defender, so Defender is judged
                    // by DEFRT alone, and only when IsProductActive accepts its state number.
                    case "AVP" when p.Length >= 3 && int.TryParse(p[2], out var st):
                        if (!p[1].Contains("Defender", StringComparison.OrdinalIgnoreCase) && Security.SecurityStatusService.IsProductActive(st)) f.OtherAv.Add(p[1]);
                        break;
                    // An unparseable value sets null, as does a missing BL line; Evaluate reports
                    // both as Unknown.
                    case "BL" when p.Length >= 2: f.BitLocker = int.TryParse(p[1], out var b) ? b : null; break;
                    case "GUEST" when p.Length >= 2: f.GuestEnabled = p[1] == "True"; break;
                    case "ADMINS" when p.Length >= 2: f.AdminCount = int.TryParse(p[1], out var c) ? c : null; break;
                    // The script writes yyyy-MM-dd, which DateTime.TryParse reads with the current
                    // culture.
                    case "UPD" when p.Length >= 2: f.LastUpdate = DateTime.TryParse(p[1], out var d) ? d : null; break;
                }
            }

            using var pol = Reg.Open(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
            // A missing key, a missing value or a non-DWORD value all fall back to 1, so UAC
            // counts as on unless EnableLUA holds another integer.
            f.Uac = pol?.GetValue("EnableLUA") as int? ?? 1;
            // Null when absent or not a DWORD, which sends LOCK straight to the screen-saver
            // settings.
            f.InactivityTimeout = pol?.GetValue("InactivityTimeoutSecs") as int?;

            using var sb = Reg.Open(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            // Null when the key is missing, which Evaluate reports as not determinable.
            f.SecureBoot = sb?.GetValue("UEFISecureBootEnabled") as int?;

            using var ts = Reg.Open(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Terminal Server");
            f.RdpDeny = ts?.GetValue("fDenyTSConnections") as int?;
            using var tcp = Reg.Open(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp");
            f.RdpNla = tcp?.GetValue("UserAuthentication") as int?;

            // The user path is read first and the policy path second, so a policy timeout
            // overwrites the user one. The active and secure flags are only ever set to true, so
            // either location enabling them is enough. Values go through ToString so both text and
            // numeric registry values match.
            foreach (var path in new[] { @"Control Panel\Desktop", @"Software\Policies\Microsoft\Windows\Control Panel\Desktop" })
            {
                using var desk = Reg.Open(RegistryHive.CurrentUser, path);
                if (desk == null) continue;
                if (desk.GetValue("ScreenSaveActive")?.ToString() == "1") f.ScreenSaverActive = true;
                if (desk.GetValue("ScreenSaverIsSecure")?.ToString() == "1") f.ScreenSaverSecure = true;
                if (int.TryParse(desk.GetValue("ScreenSaveTimeOut")?.ToString(), out var to)) f.ScreenSaverTimeout = to;
            }
            return f;
        }
    }

    // ---------------------------------------------------------------

    /// <summary>Gedruckter Bericht als HTML (für Browser-PDF oder Weitergabe).</summary>
    public static string ToHtml(ComplianceReport r, string host)
    {
        // Every value taken from the report or the host name is HTML-encoded; the style block and
        // labels are constant text.
        string E(string s) => System.Net.WebUtility.HtmlEncode(s);
        var sb = new System.Text.StringBuilder();
        sb.Append("<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>Compliance-Bericht</title><style>")
          .Append("body{font:14px Segoe UI,Arial,sans-serif;margin:32px;color:#111827}h1{margin:0 0 4px}.sub{color:#6B7280;margin-bottom:20px}")
          .Append(".score{display:inline-block;padding:10px 22px;border-radius:12px;color:#fff;font-size:28px;font-weight:600}")
          .Append("table{border-collapse:collapse;width:100%;margin-top:20px}th,td{text-align:left;padding:8px 10px;border-bottom:1px solid #E5E7EB;vertical-align:top}")
          .Append("th{background:#F9FAFB;color:#6B7280}.Pass{color:#16A34A;font-weight:600}.Fail{color:#DC2626;font-weight:600}.Unknown{color:#6B7280}.Skipped{color:#9CA3AF}")
          .Append("</style></head><body>");
        // The score band picks the badge color: 90 and above gets the first color, 70 to 89 the
        // second, anything lower the third, so a score of 85 gets the second.
        string color = r.Score >= 90 ? "#16A34A" : r.Score >= 70 ? "#D97706" : "#DC2626";
        sb.Append($"<h1>Examplesoft NEMESIS Shield – Compliance-Bericht</h1><div class=\"sub\">Gerät: {E(host)} · Richtlinie: {E(r.PolicyName)} · {r.Time:dd.MM.yyyy HH:mm}</div>")
          .Append($"<div class=\"score\" style=\"background:{color}\">{r.Score} %</div> ")
          .Append($"<span class=\"sub\">{r.Failed} nicht erfüllt · {r.UnknownCount} nicht ermittelbar · {r.Results.Count(x => x.Status == CheckStatus.Skipped)} übersprungen</span>")
          .Append("<table><tr><th>Status</th><th>Prüfung</th><th>Kategorie</th><th>Ergebnis</th><th>Empfehlung</th></tr>");
        foreach (var x in r.Results)
        {
            string label = x.Status switch { CheckStatus.Pass => "Erfüllt", CheckStatus.Fail => "Nicht erfüllt", CheckStatus.Unknown => "Unbekannt", _ => "Übersprungen" };
            // The status enum name doubles as the CSS class defined above; the remedy column is
            // filled only for failed checks.
            sb.Append($"<tr><td class=\"{x.Status}\">{label}</td><td>{E(x.Def.Title)}</td><td>{E(x.Def.Category)}</td><td>{E(x.Detail)}</td><td>{(x.Status == CheckStatus.Fail ? E(x.Def.Remedy) : "")}</td></tr>");
        }
        sb.Append("</table><p class=\"sub\">Hinweis: „Unbekannt“ bedeutet, dass der Wert ohne Administratorrechte nicht ermittelbar war – nicht, dass er in Ordnung ist. Die Punktzahl berücksichtigt nur ermittelte Prüfungen.</p></body></html>");
        return sb.ToString();
    }

    /// <summary>CSV-Bericht (Semikolon, UTF-8) – maschinenlesbar für Audits.</summary>
    public static string ToCsv(ComplianceReport r, string host)
    {
        // Every field is wrapped in quotes with inner quotes doubled, so a"b becomes "a""b" and
        // semicolons inside values stay in one column.
        string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        var sb = new System.Text.StringBuilder("Gerät;Zeit;Richtlinie;Prüfung;Kategorie;Status;Ergebnis;Empfehlung\r\n");
        // The sortable s format writes the time so it orders correctly as text; rows end with
        // CRLF, and the remedy appears only for failed checks.
        foreach (var x in r.Results)
            sb.Append(string.Join(';', new[] { host, r.Time.ToString("s"), r.PolicyName, x.Def.Title, x.Def.Category, x.Status.ToString(), x.Detail, x.Status == CheckStatus.Fail ? x.Def.Remedy : "" }.Select(Q))).Append("\r\n");
        return sb.ToString();
    }
}
