/*
 * Eight ICollector implementations each take a snapshot of one area of a Linux host: autostart
 * entries, enabled systemd services, scheduled tasks, accounts, the hosts file, listening ports,
 * security settings and installed packages. Every Collect call builds fresh item and warning lists
 * and returns them in a CollectorResult, so no state is shared between calls or collectors. Input
 * comes from files read through LinuxFs, from command output obtained with UnixPosture.Run, and
 * from LinuxSystem queries, with LinuxParsers turning raw text into entries. The user crontab is
 * read twice: entries starting with @reboot go to autostart, and all others go to scheduled tasks.
 */
namespace SecManager.Core.Linux;

using System.Text.RegularExpressions;
using SecManager.Core.Devices;
using SecManager.Core.Integrity;

using System.Linq;

/// <summary>Autostart für den angemeldeten Benutzer und für alle.</summary>
public sealed class LinuxAutostartCollector : ICollector
{
    /// <summary>
    /// Every item this collector adds uses this string as its category.
    /// </summary>
    public string Category => "Autostart";

    public CollectorResult Collect(System.Threading.CancellationToken ct)
    {
        System.Collections.Generic.List<IntegrityItem> items = new();
        System.Collections.Generic.List<string> warnings = new();

        // Desktop-Startprogramme
        foreach (string dir in new[] { "/etc/xdg/autostart",
                                       System.IO.Path.Combine(LinuxFs.Home, ".config", "autostart") })
        {
            foreach (string file in LinuxFs.Files(dir, "*.desktop"))
            {
                string text = LinuxFs.ReadText(file) ?? "";
                // Only the first Exec line is taken, and a file without one yields an empty
                // string. With Multiline, $ matches before \n but not before \r, so Trim also
                // removes a CRLF leftover.
                string exec = System.Text.RegularExpressions.Regex.Match(
                    text, @"^Exec=(.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
                // Scope depends only on which directory was scanned: entries under /etc rate Low
                // and per-user entries rate Medium.
                string scope = dir.StartsWith("/etc") ? "System" : "Benutzer";
                items.Add(new IntegrityItem(Category, scope + ": " + System.IO.Path.GetFileName(file),
                    exec, scope == "System" ? Severity.Low : Severity.Medium));
            }
        }

        // systemd-Benutzerdienste
        foreach (string file in LinuxFs.Files(System.IO.Path.Combine(
            LinuxFs.Home, ".config", "systemd", "user"), "*.service"))
        {
            // The value is the first 16 hex characters of the 64-character SHA-256, so any edit to
            // the unit file changes it. An exception from hashing reaches the caller.
            items.Add(new IntegrityItem(Category,
                "Benutzerdienst: " + System.IO.Path.GetFileName(file),
                LinuxFs.Sha256(file)[..16], Severity.High));
        }

        // rc.local und cron @reboot
        string rc = LinuxFs.ReadText("/etc/rc.local");
        // A missing or unreadable rc.local yields null from ReadText and adds no items and no
        // warning.
        if (rc != null)
        {
            // Parsed lines starting with "exit" are dropped, so a trailing "exit 0" does not
            // appear as an item.
            foreach (string line in LinuxParsers.ParseCron(rc).Where(l => !l.StartsWith("exit")))
                items.Add(new IntegrityItem(Category, "rc.local: " + line, "aktiv", Severity.High));
        }
        // Only @reboot lines are taken here. LinuxTasksCollector reports the remaining lines of
        // the same crontab output.
        foreach (string line in LinuxParsers.ParseCron(UnixPosture.Run("crontab", "-l", 5000))
                                            .Where(l => l.StartsWith("@reboot")))
            items.Add(new IntegrityItem(Category, "cron @reboot: " + line, "aktiv", Severity.High));

        return new CollectorResult(items, warnings);
    }
}

/// <summary>Dienste und Treiber (systemd).</summary>
public sealed class LinuxServicesCollector : ICollector
{
    public string Category => "Dienste und Treiber";

    public CollectorResult Collect(System.Threading.CancellationToken ct)
    {
        System.Collections.Generic.List<IntegrityItem> items = new();
        System.Collections.Generic.List<string> warnings = new();

        string raw = UnixPosture.Run("systemctl",
            "list-unit-files --type=service --state=enabled --no-legend --no-pager", 20000);
        // A null result from Run is treated as systemctl being unavailable. The collector returns
        // an empty item list with a single warning.
        if (raw is null)
        {
            warnings.Add("Dienste: systemctl nicht verfügbar.");
            return new CollectorResult(items, warnings);
        }

        foreach (string unit in LinuxParsers.ParseUnitFiles(raw))
        {
            // Cancellation is checked once per unit, before any file lookup or hashing for that
            // unit.
            ct.ThrowIfCancellationRequested();
            // Nur der lokale Teil der Kette zählt: Distributionsdateien kommen aus dem
            // Paket und wechseln bei Updates – nicht jede davon ist verdächtig.
            string local = new[] { "/etc/systemd/system", "/usr/local/lib/systemd/system" }
                .Select(d => System.IO.Path.Combine(d, unit))
                .FirstOrDefault(System.IO.File.Exists);
            // The first existing path wins, and /etc/systemd/system is checked first. For example,
            // a unit present in both directories is hashed from /etc. A unit found in neither
            // directory is reported as "Distribution" with Info severity.
            items.Add(new IntegrityItem(Category, unit,
                local is null ? "Distribution" : "lokal " + LinuxFs.Sha256(local)[..16],
                local is null ? Severity.Info : Severity.Medium));
        }
        return new CollectorResult(items, warnings);
    }
}

/// <summary>cron- und systemd-Timer-Aufgaben.</summary>
public sealed class LinuxTasksCollector : ICollector
{
    public string Category => "Geplante Aufgaben";

    public CollectorResult Collect(System.Threading.CancellationToken ct)
    {
        System.Collections.Generic.List<IntegrityItem> items = new();
        System.Collections.Generic.List<string> warnings = new();

        foreach (string line in LinuxParsers.ParseCron(LinuxFs.ReadText("/etc/crontab")))
            items.Add(new IntegrityItem(Category, "crontab: " + line, "aktiv", Severity.Medium));

        // Files in /etc/cron.d whose names start with a dot are skipped.
        foreach (string file in LinuxFs.Files("/etc/cron.d", "*")
                                       .Where(f => !System.IO.Path.GetFileName(f).StartsWith('.')))
            foreach (string line in LinuxParsers.ParseCron(LinuxFs.ReadText(file)))
                items.Add(new IntegrityItem(Category,
                    "cron.d/" + System.IO.Path.GetFileName(file) + ": " + line, "aktiv", Severity.Medium));

        // This is the complement of the @reboot filter in LinuxAutostartCollector. Per-user
        // entries rate High, while system cron entries rate Medium.
        foreach (string line in LinuxParsers.ParseCron(UnixPosture.Run("crontab", "-l", 5000))
                                            .Where(l => !l.StartsWith("@reboot")))
            items.Add(new IntegrityItem(Category, "Benutzer-cron: " + line, "aktiv", Severity.High));

        // Regelmäßige Verzeichnisse
        foreach (string file in new[] { "/etc/cron.daily", "/etc/cron.hourly",
                                        "/etc/cron.weekly", "/etc/cron.monthly" }
                                   .SelectMany(d => LinuxFs.Files(d, "*")))
            items.Add(new IntegrityItem(Category, "Skript: " + file,
                LinuxFs.Sha256(file)[..16], Severity.Medium));

        // No null check is made here, unlike the services collector, so no warning is added for
        // this call.
        string timers = UnixPosture.Run("systemctl",
            "list-unit-files --type=timer --state=enabled --no-legend --no-pager", 15000);
        foreach (string unit in LinuxParsers.ParseUnitFiles(timers))
            items.Add(new IntegrityItem(Category, "Timer: " + unit, "aktiv", Severity.Low));

        return new CollectorResult(items, warnings);
    }
}

/// <summary>Konten und Adminrechte.</summary>
public sealed class LinuxAccountsCollector : ICollector
{
    public string Category => "Konten";

    public CollectorResult Collect(System.Threading.CancellationToken ct)
    {
        System.Collections.Generic.List<IntegrityItem> items = new();
        System.Collections.Generic.List<string> warnings = new();

        // Each member returned by AdminMembers becomes a High item. The login accounts below are
        // listed separately at Medium.
        foreach (string member in LinuxSystem.AdminMembers())
            items.Add(new IntegrityItem(Category, "Administrator: " + member, "Mitglied", Severity.High));

        foreach (LinuxParsers.PasswdEntry entry in LinuxSystem.LoginAccounts())
            items.Add(new IntegrityItem(Category, "Konto: " + entry.Name,
                $"UID {entry.Uid}, {entry.Shell}", Severity.Medium));

        return new CollectorResult(items, warnings);
    }
}

/// <summary>hosts-Datei.</summary>
public sealed class LinuxHostsCollector : ICollector
{
    public string Category => "hosts-Datei";

    public CollectorResult Collect(System.Threading.CancellationToken ct)
    {
        System.Collections.Generic.List<IntegrityItem> items = new();
        System.Collections.Generic.List<string> warnings = new();

        string text = LinuxFs.ReadText("/etc/hosts");
        // Unlike rc.local in the autostart collector, an unreadable hosts file produces a warning.
        if (text is null) { warnings.Add("hosts-Datei nicht lesbar."); return new CollectorResult(items, warnings); }

        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Split('#')[0].Trim();
            if (line.Length > 0)
                items.Add(new IntegrityItem(Category,
                    System.Text.RegularExpressions.Regex.Replace(line, @"\s+", " "),
                    "aktiv", Severity.High));
        }
        return new CollectorResult(items, warnings);
    }
}

/// <summary>Lauschende Netzwerkdienste.</summary>
public sealed class LinuxPortsCollector : ICollector
{
    public string Category => "Offene Ports";

    public CollectorResult Collect(System.Threading.CancellationToken ct)
    {
        System.Collections.Generic.List<IntegrityItem> items = new();
        System.Collections.Generic.List<string> warnings = new();

        // The flags select TCP and UDP listening sockets with numeric ports and owning processes,
        // and -H suppresses the header line.
        string raw = UnixPosture.Run("ss", "-H -tulnp", 15000);
        if (raw is null) { warnings.Add("Offene Ports: ss nicht verfügbar."); return new CollectorResult(items, warnings); }

        // The " – process" suffix is added only when the parser found a process name.
        foreach (LinuxParsers.Listener listener in LinuxParsers.ParseSs(raw))
            items.Add(new IntegrityItem(Category,
                $"Port {listener.Port}/{listener.Proto}" +
                (listener.Process.Length > 0 ? " – " + listener.Process : ""),
                "lauscht", Severity.Low));

        return new CollectorResult(items, warnings);
    }
}

/// <summary>Sicherheitseinstellungen: Firewall, SSH, Mandatory Access Control.</summary>
public sealed class LinuxPostureCollector : ICollector
{
    public string Category => "Sicherheitseinstellungen";

    public CollectorResult Collect(System.Threading.CancellationToken ct)
    {
        System.Collections.Generic.List<IntegrityItem> items = new();
        System.Collections.Generic.List<string> warnings = new();

        // A null status means unknown and yields a warning instead of an item. The item keeps High
        // severity whether the firewall is on or off, and the message is set only when it is off.
        var (fw, fwName) = LinuxSystem.Firewall();
        if (fw is null)
            warnings.Add("Firewall-Status nicht lesbar.");
        else
            items.Add(new IntegrityItem(Category, "Firewall",
                fw.Value ? "an (" + fwName + ")" : "aus",
                Severity.High,
                fw.Value ? null : "Es ist keine Firewall aktiv."));

        // A null result adds neither an item nor a warning. The message is set only when the value
        // is exactly "yes".
        string ssh = LinuxSystem.SshOption("PasswordAuthentication", "yes");
        if (ssh != null)
            items.Add(new IntegrityItem(Category, "SSH-Passwortanmeldung",
                ssh == "yes" ? "erlaubt" : "aus",
                Severity.Medium,
                ssh == "yes" ? "SSH erlaubt Passwortanmeldung (Schlüssel sind sicherer)." : null));

        // The value is shown as returned. Only "yes" triggers the message, so values such as
        // "prohibit-password" carry none.
        string root = LinuxSystem.SshOption("PermitRootLogin", "prohibit-password");
        if (root != null)
            items.Add(new IntegrityItem(Category, "SSH-Anmeldung als root", root,
                Severity.High,
                root == "yes" ? "root darf sich per SSH mit Passwort anmelden." : null));

        // Mandatory access control and Secure Boot are skipped without a warning when their status
        // is null.
        var (mac, macName) = LinuxSystem.Mac();
        if (mac is not null)
            items.Add(new IntegrityItem(Category, "Zugriffskontrolle (" + macName + ")",
                mac.Value ? "an" : "aus",
                Severity.Medium,
                mac.Value ? null : macName + " ist nicht aktiv."));

        bool? secure = LinuxSystem.SecureBoot();
        if (secure is not null)
            items.Add(new IntegrityItem(Category, "Secure Boot",
                secure.Value ? "an" : "aus", Severity.Medium,
                secure.Value ? null : "Secure Boot ist aus."));

        return new CollectorResult(items, warnings);
    }
}

/// <summary>Installierte Pakete.</summary>
public sealed class LinuxSoftwareCollector : ICollector
{
    public string Category => "Installierte Software";

    public CollectorResult Collect(System.Threading.CancellationToken ct)
    {
        System.Collections.Generic.List<IntegrityItem> items = new();
        System.Collections.Generic.List<string> warnings = new();

        // rpm runs only when the dpkg-query result is null. The doubled backslashes reach each
        // tool as \t and \n, which both format languages expand to tab and newline. For rpm, the
        // version is VERSION-RELEASE.
        string raw = UnixPosture.Run("dpkg-query", "-W -f=${Package}\\t${Version}\\n", 30000)
                     ?? UnixPosture.Run("rpm", "-qa --qf %{NAME}\\t%{VERSION}-%{RELEASE}\\n", 30000);
        if (raw is null)
        {
            warnings.Add("Software: weder dpkg noch rpm verfügbar.");
            return new CollectorResult(items, warnings);
        }

        foreach ((string name, string version) in LinuxParsers.ParsePackages(raw))
            items.Add(new IntegrityItem(Category, name, version, Severity.Low));

        return new CollectorResult(items, warnings);
    }
}
