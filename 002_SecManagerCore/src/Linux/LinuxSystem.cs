namespace SecManager.Core.Linux;

/// <summary>
/// The Linux side of the security dashboard: gsettings, sshd_config, apt records
/// and system files, shelled out to the distro's own tools. As with Windows, the
/// numbers that pick a status or a fix are parsers, and the parsers do not run a
/// thing – see LinuxParsers.
/// </summary>
public static class LinuxSystem
{
    /// <summary>Run a program quickly and hand back its output; null when it can't.</summary>
    private static string? Run(string file, string args, int timeoutMs = 15000)
        => Devices.UnixPosture.Run(file, args, timeoutMs);

    /// <summary>
    /// A missing file, an unreadable one and one this account may not open all read as null, so
    /// callers treat "can't tell" and "not there" the same way.
    /// </summary>
    private static string? Read(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    // ====================== firewall ======================
    /// <summary>ufw (Ubuntu), firewalld, or nftables with a drop policy.</summary>
    public static (bool? On, string Product) Firewall()
    {
        // The order decides which product is named when several services are active: ufw is asked
        // before firewalld and nftables.
        foreach (var svc in new[] { "ufw", "firewalld", "nftables" })
        {
            // When systemctl itself is missing, the null becomes an empty string and simply fails
            // the match.
            var a = (Run("systemctl", "is-active " + svc, 5000) ?? "").Trim();
            if (a == "active") return (true, svc);
        }
        // No service question (older nftables, container images): ask the tool itself.
        var ufw = Run("ufw", "status", 5000);
        // "inactive" contains "active", so both tests are needed for "Status: inactive" to read as
        // off.
        if (ufw != null) return (ufw.Contains("active", StringComparison.OrdinalIgnoreCase)
             && !ufw.Contains("inactive", StringComparison.OrdinalIgnoreCase), "ufw");
        var nft = Run("nft", "list ruleset", 5000);
        // A ruleset counts as filtering only when it has a chain and a drop somewhere; an empty
        // ruleset reads as off.
        if (nft != null) return (nft.Contains("chain", StringComparison.Ordinal)
                              && nft.Contains("drop", StringComparison.Ordinal), "nftables");
        // No tool answered: unknown, not off.
        return (null, "");
    }

    // ====================== encryption ======================
    /// <summary>
    /// Is the disk the system runs from inside a dm-crypt/LUKS device? 'findmnt /'
    /// names the root source, 'lsblk -s' shows the stack beneath it. /dev/mapper
    /// alone is not enough: LVM volume names look the same and are not encrypted.
    /// </summary>
    public static bool? DiskEncrypted()
    {
        // -v (--nofsroot) leaves out a btrfs subvolume or bind root, e.g. "/dev/sda2[/@]".
        var src = (Run("findmnt", "-nvo SOURCE /") ?? "").Trim();
        // Only a block device has an lsblk stack; any other source stays unknown rather than being
        // reported as unencrypted.
        if (!src.StartsWith("/dev/")) return null;   // overlayfs (containers), zfs, btrfs
        // -s lists the source and then the devices beneath it, so a crypt layer under LVM still
        // shows up.
        var chain = Run("lsblk", "-sno TYPE " + src);
        // lsblk prints nothing for a source it cannot find: that is unknown, not unencrypted.
        return string.IsNullOrWhiteSpace(chain) ? null : Devices.UnixPosture.IsCryptChain(chain);
    }

    // ====================== secure boot ======================
    /// <summary>
    /// SecureBoot-* is 4 attribute bytes followed by a 1-byte boolean.
    /// No efivars (legacy BIOS) or no SecureBoot variable: unknown.
    /// </summary>
    public static bool? SecureBoot()
    {
        try
        {
            var dir = "/sys/firmware/efi/efivars";
            if (!Directory.Exists(dir)) return null;        // legacy BIOS
            // Only the first match is read; the file name carries the variable's GUID after the
            // dash.
            var file = Directory.GetFiles(dir, "SecureBoot-*").FirstOrDefault();
            return file == null ? null : Devices.UnixPosture.SecureBootFromEfiVar(File.ReadAllBytes(file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    // ====================== ssh ======================
    /// <summary>
    /// The assignment that OpenSSH itself keeps: the first one, include files first.
    /// null when there is no sshd_config to ask.
    /// </summary>
    public static string? SshOption(string key, string defaultValue)
    {
        var main = Read("/etc/ssh/sshd_config");
        if (main == null) return null;
        // sshd takes the first value it sees, and an Include file counts where the
        // Include line stands, which is before this file: files first.
        var texts = new List<string>();
        try
        {
            // Ordinal sorting keeps the result independent of the order the filesystem lists the
            // drop-ins in.
            if (Directory.Exists("/etc/ssh/sshd_config.d"))
                texts.AddRange(Directory.GetFiles("/etc/ssh/sshd_config.d", "*.conf")
                    .OrderBy(x => x, StringComparer.Ordinal).Select(f => Read(f) ?? ""));
        }
        catch (IOException) { }
        // The main file goes last, so a value set in a drop-in wins over it under the first-value
        // rule.
        texts.Add(main);
        // A key set nowhere takes the caller's default; only a missing sshd_config gives null.
        return Devices.UnixPosture.SshOption(texts, key) ?? defaultValue;
    }

    // ====================== patches ======================
    /// <summary>
    /// Days since the machine last took updates, from dpkg.log and its first
    /// rotated copy (dpkg.log.1). null when neither can be read.
    /// </summary>
    public static int? PatchAgeDays()
    {
        var parts = new List<string>();
        // After a rotation dpkg.log can be nearly empty, and the .1 copy keeps the previous runs
        // in view.
        foreach (var f in new[] { "/var/log/dpkg.log", "/var/log/dpkg.log.1" })
        { var t = Read(f); if (t != null) parts.Add(t); }
        return parts.Count == 0 ? null
            : Devices.UnixPosture.PatchAgeDays(string.Join("\n", parts), DateTime.UtcNow);
    }

    /// <summary>
    /// Updates waiting, without taking any of them: 'apt-get -s upgrade' is apt's
    /// own dry run. -o Debug::NoLocking keeps it off the apt lock that a running
    /// update would hold. null when apt isn't there or won't be asked.
    /// </summary>
    public static (int Total, int Security)? PendingUpdates()
    {
        // 40 s, because the dry run resolves the whole package set and takes far longer than the 5
        // s status queries.
        var output = Run("apt-get", "-s -o Debug::NoLocking=1 upgrade", 40000);
        if (output == null) return null;
        var (t, s) = Devices.UnixPosture.ParseApt(output);
        // A negative total means the output could not be read as apt's, and that is unknown, not
        // zero updates.
        return t < 0 ? null : (t, s);
    }

    // ====================== screen lock ======================
    /// <summary>
    /// A gsettings value, null when the key doesn't exist or the tool is missing.
    /// gsettings reads the user's dconf; where there's no dconf it exits non-zero
    /// with an error and we say 'unknown' rather than 'off'.
    /// </summary>
    public static string? Gsettings(string schema, string key)
        => Run("gsettings", "get " + schema + " " + key, 5000)?.Trim();

    /// <summary>
    /// The desktop's own lock settings. Cinnamon keeps its own schema; GNOME and
    /// MATE keep idle-delay in the session schema. The first desktop that answers wins.
    /// </summary>
    public static (int? Seconds, bool? Locks) ScreenLock()
    {
        // Which schemas this account actually has, in preference order.
        var schemas = new[]
        {
            ("org.cinnamon.desktop.session",   "org.cinnamon.desktop.screensaver"),
            ("org.gnome.desktop.session",      "org.gnome.desktop.screensaver"),
            ("org.mate.session",               "org.mate.screensaver"),
        };
        foreach (var (sess, saver) in schemas)
        {
            var idle = LinuxParsers.ParseGsettingsInt(
                Gsettings(sess, "idle-delay"));
            var locks = LinuxParsers.ParseGsettingsBool(
                Gsettings(saver, "lock-enabled"));
            // A desktop counts as answering when either value parses; the other one may still be
            // null.
            if (idle != null || locks != null) return (idle, locks);
        }
        return (null, null);
    }

    // ====================== accounts ======================
    /// <summary>Members of the admin groups in /etc/group.</summary>
    public static List<string> AdminMembers()
        => LinuxParsers.AdminMembers(LinuxParsers.ParseGroups(Read("/etc/group")));

    /// <summary>Accounts that can log in, not the daemons and the service users.</summary>
    public static List<LinuxParsers.PasswdEntry> LoginAccounts()
        => LinuxParsers.ParsePasswd(Read("/etc/passwd")).Where(LinuxParsers.IsLoginAccount).ToList();

    // ====================== MAC ======================
    /// <summary>
    /// AppArmor or SELinux, enforced. Not enforced is stated as such: a permissive
    /// SELinux logs but doesn't stop anything, so reading 'installed' as
    /// protection would be the lie the check is there to avoid.
    /// </summary>
    public static (bool? On, string Product) Mac()
    {
        // AppArmor says on:Y or off:N.
        var aa = (Read("/sys/module/apparmor/parameters/enabled") ?? "").Trim();
        // AppArmor is asked first, so a machine with both reports AppArmor.
        if (aa == "Y") return (true, "AppArmor");
        // SELinux: enforcing is the only mode that stops anything.
        var se = Run("getenforce", "", 3000)?.Trim();   // no args: prints the mode
        if (se == "Enforcing") return (true, "SELinux");
        // Neither MAC system is there, or someone turned it off: that's off.
        if (aa == "N" || se == "Permissive" || se == "Disabled")
            return (false, se == null ? "AppArmor" : "SELinux");
        return (null, "");
    }

    // ====================== unattended upgrades & av ======================
    /// <summary>Daily unattended upgrades, switched on in 20auto-upgrades.</summary>
    public static bool UnattendedUpgrades()
    {
        var f = "/etc/apt/apt.conf.d/20auto-upgrades";
        // Only the exact quoted form with "1" counts as on.
        return File.Exists(f)
            && (Read(f) ?? "").Contains("Unattended-Upgrade \"1\"");
    }

    /// <summary>
    /// ClamAV: running as a service, or at least installed (clamscan on the path).
    /// A scanner that is installed but stopped is a scanner that isn't running.
    /// </summary>
    public static (bool Installed, bool Running, string Product) Antivirus()
    {
        // freshclam counts as well: a running signature updater is taken as the scanner running.
        var running = new[] { "clamav-daemon", "clamd", "clamav-freshclam" }
            .Any(s => (Run("systemctl", "is-active " + s, 5000) ?? "").Trim() == "active");
        // A running service means it is installed, so which is asked only when nothing runs.
        var installed = running;
        if (!installed)
        {
            var b = Run("which", "clamscan", 3000);
            // which prints the path when it finds the program; empty output or no answer means not
            // installed.
            installed = b != null && b.Length > 0;
        }
        return (installed, running, "ClamAV");
    }
}
