/*
 * Turns a fixed list of Linux security checks into pass, fail or unknown results. Collect reads
 * every system fact through LinuxSystem once and bundles them into a Facts record. Evaluate is
 * then called per catalogue entry with those facts and a CompliancePolicy, so the system is not
 * queried again for each check. Evaluate dispatches on the entry's Id string alone, which ties
 * each Catalog entry to one case label by exact text.
 */
namespace SecManager.Core.Linux;

using SecManager.Core.Compliance;

/// <summary>
/// The Linux compliance catalogue.
/// </summary>
public static class LinuxCompliance
{
    /// <summary>
    /// Each entry holds an Id, a German title, a category, a number from 1 to 3 and German
    /// remediation text. An Id with no matching case in Evaluate is reported as unknown.
    /// </summary>
    public static readonly CheckDef[] Catalog =
    [
        new("FW", "Firewall aktiv", "Netzwerk", 3, "Eine Firewall einschalten (z. B. „sudo ufw enable“)."),
        new("DISK", "Systemlaufwerk verschlüsselt", "Daten", 3, "Bei der Installation LUKS-Verschlüsselung wählen; nachträglich nur mit Datensicherung."),
        new("LOCK", "Automatische Bildschirmsperre", "System", 2, "In den Systemeinstellungen unter „Bildschirmschoner“ die Sperre nach Inaktivität einschalten."),
        new("SECBOOT", "Secure Boot aktiv", "System", 2, "Secure Boot im UEFI/BIOS aktivieren."),
        new("SSHPW", "SSH ohne Passwortanmeldung", "Netzwerk", 2, "In /etc/ssh/sshd_config „PasswordAuthentication no“ setzen (nach Einrichten eines Schlüssels)."),
        new("SSHROOT", "Keine SSH-Anmeldung als root mit Passwort", "Netzwerk", 2, "In /etc/ssh/sshd_config „PermitRootLogin prohibit-password“ oder „no“ setzen."),
        new("ADMINS", "Wenige Administratoren", "Konten", 2, "Nicht benötigte Mitglieder aus den Gruppen sudo/wheel/admin entfernen."),
        new("UPDATE", "Sicherheitsupdates aktuell", "System", 3, "Updates einspielen (z. B. „sudo apt update && sudo apt upgrade“)."),
        new("AUTOUPD", "Automatische Sicherheitsupdates", "System", 1, "Paket unattended-upgrades installieren und aktivieren."),
        new("MAC", "Zugriffskontrolle aktiv (AppArmor/SELinux)", "System", 2, "AppArmor bzw. SELinux aktivieren."),
        new("AV", "Virenscanner vorhanden", "Schutz", 1, "ClamAV installieren (sudo apt install clamav clamav-daemon) oder den Dateiwächter des NEMESIS Shield nutzen."),
    ];

    /// <summary>Everything the checks read, gathered once.</summary>
    public static Facts Collect() => new(
        LinuxSystem.Firewall(), LinuxSystem.DiskEncrypted(), LinuxSystem.ScreenLock(), LinuxSystem.SecureBoot(),
        LinuxSystem.SshOption("PasswordAuthentication", "yes"), LinuxSystem.SshOption("PermitRootLogin", "prohibit-password"),
        LinuxSystem.AdminMembers(), LinuxSystem.PendingUpdates(), LinuxSystem.PatchAgeDays(), LinuxSystem.UnattendedUpgrades(),
        LinuxSystem.Mac(), LinuxSystem.Antivirus());

    /// <summary>
    /// Null mostly means a value could not be read and leads to unknown. For SshPw and SshRoot,
    /// however, null is treated as "no SSH server" and passes. AutoUpdates and Av.Installed are
    /// plain bools, so AUTOUPD and AV can never be unknown.
    /// </summary>
    public sealed record Facts(
        (bool? Enabled, string Detail) Firewall, bool? Disk, (int? Seconds, bool? On) Screen, bool? SecureBoot,
        string? SshPw, string? SshRoot, List<string> Admins, (int Total, int Security)? Updates, int? PatchAge,
        bool AutoUpdates, (bool? Enabled, string Detail) Mac, (bool Installed, bool Running, string Detail) Av);

    /// <summary>
    /// These helpers pair the definition with a status and the German detail text shown to the
    /// user.
    /// </summary>
    private static CheckResult Pass(CheckDef d, string t) => new(d, CheckStatus.Pass, t);
    private static CheckResult Fail(CheckDef d, string t) => new(d, CheckStatus.Fail, t);
    private static CheckResult Unk(CheckDef d, string t) => new(d, CheckStatus.Unknown, t);

    /// <summary>Judges one check against the facts.</summary>
    public static CheckResult Evaluate(CheckDef d, Facts f, CompliancePolicy p)
    {
        // Ids are matched as exact, case-sensitive strings, so renaming a catalogue Id without
        // renaming its case label silently makes that check unknown.
        switch (d.Id)
        {
            case "FW":
                // The firewall detail string appears only in the pass message.
                return f.Firewall.Enabled is null ? Unk(d, "Ohne Administratorrechte nicht lesbar.")
                    : f.Firewall.Enabled is true ? Pass(d, "Aktiv (" + f.Firewall.Detail + ").") : Fail(d, "Keine aktive Firewall gefunden.");
            case "DISK":
                return f.Disk is null ? Unk(d, "Nicht ermittelbar.") : f.Disk is true ? Pass(d, "Verschlüsselt (LUKS).") : Fail(d, "Nicht verschlüsselt.");
            // Both a positive delay within the policy limit and On being true are required. For
            // example, Seconds 300 with On null fails, and Seconds null with On true also fails,
            // because a null comparison is false. With On true, Seconds 300 and a limit of 600,
            // the check passes.
            case "LOCK":
                // Unknown only when neither the lock delay nor the on/off setting could be read.
                return f.Screen.Seconds is null && f.Screen.On is null
                    ? Unk(d, "Einstellung dieser Arbeitsumgebung nicht lesbar.")
                    : f.Screen.On is true && f.Screen.Seconds > 0 && f.Screen.Seconds <= p.MaxScreenLockSeconds
                        ? Pass(d, $"Sperre nach {f.Screen.Seconds} s.")
                        : Fail(d, f.Screen.On is false ? "Die Sperre ist ausgeschaltet." : $"Keine automatische Sperre innerhalb von {p.MaxScreenLockSeconds} s.");
            case "SECBOOT":
                return f.SecureBoot is null ? Unk(d, "Nicht ermittelbar (kein UEFI?).") : f.SecureBoot is true ? Pass(d, "Aktiv.") : Fail(d, "Ausgeschaltet.");
            case "SSHPW":
                // Not every installation runs SSH; its absence is a pass, but a running server that still allows passwords is not.
                return f.SshPw is null ? Pass(d, "Kein SSH-Server eingerichtet.") : f.SshPw == "no" ? Pass(d, "Passwortanmeldung ist aus.") : Fail(d, "SSH erlaubt die Anmeldung per Passwort.");
            // Only the exact value "yes" fails. Every other value passes and is echoed in the
            // message, such as "no" or "prohibit-password".
            case "SSHROOT":
                return f.SshRoot is null ? Pass(d, "Kein SSH-Server eingerichtet.") : f.SshRoot == "yes" ? Fail(d, "root darf sich per SSH mit Passwort anmelden.") : Pass(d, "root: " + f.SshRoot + ".");
            // One extra member is allowed for root. With MaxLocalAdmins 2, three members pass and
            // four fail. An empty list passes, and this check never reports unknown.
            case "ADMINS":
                return f.Admins.Count > p.MaxLocalAdmins + 1 ? Fail(d, $"{f.Admins.Count} Administratoren (Grenze {p.MaxLocalAdmins} plus root).")
                    : Pass(d, $"{f.Admins.Count} Konto/Konten mit Administratorrechten (inkl. root).");
            case "UPDATE":
                // When a pending-update count is available it decides alone and patch age is not
                // consulted; only pending security updates fail, e.g. (0 security, 2 total) passes.
                if (f.Updates is (var tot, var s))
                    return s != 0 ? Fail(d, $"{tot} ausstehende Update(s), davon {s} Sicherheitsupdate(s).") : Pass(d, "Keine ausstehenden Sicherheitsupdates.");
                // This fallback runs only when no pending-update count exists. An age exactly
                // equal to MaxUpdateAgeDays still passes.
                if (f.PatchAge is int a)
                    return a > p.MaxUpdateAgeDays ? Fail(d, $"Letztes Update vor {a} Tagen (Grenze {p.MaxUpdateAgeDays}).") : Pass(d, $"Letztes Update vor {a} Tagen.");
                return Unk(d, "Update-Stand nicht ermittelbar.");
            // Anything other than true, including a failed read, is reported as a fail rather than
            // as unknown.
            case "AUTOUPD":
                return f.AutoUpdates ? Pass(d, "Aktiv.") : Fail(d, "unattended-upgrades ist nicht eingerichtet.");
            // This follows the same three-way pattern as the firewall check, with the detail
            // naming the active system.
            case "MAC":
                return f.Mac.Enabled is null ? Unk(d, "Nicht ermittelbar.") : f.Mac.Enabled is true ? Pass(d, f.Mac.Detail + " ist aktiv.") : Fail(d, "Nicht aktiv.");
            // Whether ClamAV is running changes only the wording of the pass message, never the
            // status.
            case "AV":
                // A missing scanner counts as an open finding; the Shield's file watcher can be used independently of it.
                return f.Av.Installed ? Pass(d, f.Av.Running ? "ClamAV läuft." : "ClamAV ist installiert.")
                    : Fail(d, "Kein Virenscanner installiert (der SEC-Dateiwächter ist unabhängig davon nutzbar).");
            // Any Id without a case lands here and is reported as unknown instead of throwing.
            default:
                return Unk(d, "Unbekannte Prüfung.");
        }
    }
}
