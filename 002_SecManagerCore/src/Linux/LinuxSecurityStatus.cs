/*
 * Builds the Linux list of security status items for the Security tab: antivirus, firewall, disk
 * encryption, updates and network, always in that order. Each check reads a value from LinuxSystem
 * or from nmcli and maps it to a Health level with a German message. Every Warning or Problem
 * carries a suggested remedy. An unreadable firewall or encryption state, or missing update data,
 * becomes Unknown.
 */
using SecManager.Core.Security;

namespace SecManager.Core.Linux;

/// <summary>
/// The Linux half of the Security tab. Uses the same StatusItem model as Windows;
/// values that cannot be read are reported as unknown.
/// </summary>
public static class LinuxSecurityStatus
{
    public static IReadOnlyList<StatusItem> Get()
    {
        var items = new List<StatusItem>();

        // Running takes precedence over installed. When the service is not running, both
        // installed-but-stopped and not-installed give a Warning, never a Problem.
        var (av, avRunning, avDetail) = LinuxSystem.Antivirus();
        items.Add(avRunning
            ? new StatusItem("Virenschutz", Health.Ok, "ClamAV läuft.", null)
            : av
                ? new StatusItem("Virenschutz", Health.Warning, "ClamAV ist installiert, aber der Dienst läuft nicht.",
                    "Dienst starten: sudo systemctl enable --now clamav-freshclam.")
                : new StatusItem("Virenschutz", Health.Warning, "Kein systemweiter Virenscanner. Der SEC-Dateiwächter prüft Dateien auf Abruf.",
                    "Optional: sudo apt install clamav clamav-daemon."));

        var (fw, fwText) = LinuxSystem.Firewall();
        // fw is tri-state: true gives Ok, false gives Problem, and null gives Unknown.
        items.Add(fw is true
            ? new StatusItem("Firewall", Health.Ok, $"Aktiv ({fwText}).", null)
            : fw is false
                ? new StatusItem("Firewall", Health.Problem, "Keine aktive Firewall.",
                    "Firewall einschalten: sudo ufw enable.")
                : new StatusItem("Firewall", Health.Unknown, "Status ohne Administratorrechte nicht lesbar.", null));

        var enc = LinuxSystem.DiskEncrypted();
        items.Add(enc is true
            ? new StatusItem("Laufwerksverschlüsselung", Health.Ok, "Systemlaufwerk ist mit LUKS verschlüsselt.", null)
            : enc is false
                ? new StatusItem("Laufwerksverschlüsselung", Health.Problem, "Systemlaufwerk ist nicht verschlüsselt.",
                    "Bei einer Neuinstallation LUKS wählen; bis dahin Daten im Tresor schützen.")
                : new StatusItem("Laufwerksverschlüsselung", Health.Unknown, "Nicht ermittelbar.", null));

        var upgradable = LinuxSystem.PendingUpdates();
        var patchAge = LinuxSystem.PatchAgeDays();
        // Pending-update counts win over patch age, which is fetched either way but only used when
        // the counts are null. For example, counts (12, 0) give Ok with "12 sonstige". With no
        // counts, an age of 50 exceeds the 45-day limit and gives a Warning.
        if (upgradable is (int total, var security))
            items.Add(security == 0
                ? new StatusItem("Updates", Health.Ok, total == 0 ? "Alles aktuell." : $"Keine Sicherheitsupdates ausstehend ({total} sonstige).", null)
                : new StatusItem("Updates", Health.Warning, $"{security} Sicherheitsupdate(s) ausstehend.",
                    "Updates einspielen: sudo apt update && sudo apt upgrade."));
        else if (patchAge is int age)
            items.Add(age <= 45 ? new StatusItem("Updates", Health.Ok, $"Letztes Update vor {age} Tagen.", null)
                                : new StatusItem("Updates", Health.Warning, $"Letztes Update vor {age} Tagen.", "Updates einspielen."));
        else
            items.Add(new StatusItem("Updates", Health.Unknown, "Update-Stand nicht ermittelbar.", null));

        // An nmcli line "yes:Home:WPA2" yields "WPA2" and severity 0. With no active line the
        // result is null, which RateWifi rates as wired and Ok.
        var (sev, msg) = LinuxParsers.RateWifi(LinuxParsers.ParseActiveWifiSecurity(
            SecManager.Core.Devices.UnixPosture.Run("nmcli", "-t -f ACTIVE,SSID,SECURITY dev wifi", 8000)));
        // Severity 2, or any value other than 0 and 1, falls to Problem.
        items.Add(sev switch
        {
            0 => new StatusItem("Netzwerk", Health.Ok, msg, null),
            1 => new StatusItem("Netzwerk", Health.Warning, msg, "Router auf WPA2/WPA3 umstellen."),
            _ => new StatusItem("Netzwerk", Health.Problem, msg, "Mit einem WPA2/WPA3-Netz verbinden oder ein VPN nutzen."),
        });

        return items;
    }
}
