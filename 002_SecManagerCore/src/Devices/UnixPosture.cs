/*
 * Collects device posture on Linux and macOS by running command-line tools and reading system
 * files, then stores the results as string values ("true"/"false" or counts) keyed by field name.
 * Run starts a process and returns its standard output, or null when the tool cannot be started or
 * times out. The collectors pass that output to pure parsers and set a field only when its source
 * produced output. Collect picks the collector by operating system and returns an empty dictionary
 * on any other platform.
 */
using System.Diagnostics;
using System.Security;

namespace SecManager.Core.Devices;

/// <summary>
/// Posture-Ermittlung für Linux und macOS. Was ein Werkzeug nicht eindeutig liefert, bleibt weg.
/// </summary>
public static class UnixPosture
{
    /// <summary>argList: Argumente einzeln übergeben (bei leerem args), ein Pfad mit Leerzeichen bleibt ein Argument.</summary>
    public static string? Run(string file, string args, int timeoutMs = 20000, IEnumerable<string>? argList = null)
    {
        try
        {
            // Shell execution is off and both streams are redirected so output can be captured;
            // argList entries go into ArgumentList so each stays a single argument. Process.Start
            // throws InvalidOperationException when both args and argList are non-empty, and the
            // catch below turns that into null.
            var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in argList ?? []) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Stdout and stderr are both read asynchronously before waiting, so the child never
            // blocks on a full stderr pipe while WaitForExit runs.
            var o = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            // On timeout the whole process tree is killed and null is returned; a kill on a
            // process that has already exited is ignored.
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch (InvalidOperationException) { } return null; }
            return o.Result;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Missing or unreadable files give null, because FileNotFoundException and
    /// DirectoryNotFoundException derive from IOException.
    /// </summary>
    private static string? Read(string path) { try { return File.ReadAllText(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; } }
    private static string B(bool v) => v ? "true" : "false";

    // ── Reine Parser, vollständig unit-getestet (keine Laufzeitabhängigkeit im Pfad der Tests selbst) ──

    /// <summary>`apt-get -s upgrade` → (ausstehende Aktualisierungen gesamt, davon Sicherheits-Repository). -1,-1 bei Nicht-eindeutigem Eingang.</summary>
    public static (int total, int security) ParseApt(string? sim)
    {
        // Null means apt produced no output. An empty string gives (0,0), which callers read as up
        // to date.
        if (sim == null) return (-1, -1);
        // Only simulated install lines count; for example, two "Inst " lines, one of them from a
        // "-security" suite, give (2,1).
        var inst = sim.Split('\n').Where(l => l.StartsWith("Inst ")).ToList();
        return (inst.Count, inst.Count(l => l.Contains("-security", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>`sshd_config` → effektiver Wert einer Direktive. OpenSSH: die erste Fundstelle gilt; Dateien in der übergebenen Reihenfolge.</summary>
    public static string? SshOption(IEnumerable<string> files, string key)
    {
        // The first matching line across all files in the given order wins, so callers must put
        // higher-precedence files first.
        foreach (var file in files)
            foreach (var raw in file.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                // The key must start the line and be followed by whitespace, matched
                // case-insensitively; only the first token of the value is taken and lowercased,
                // so "PasswordAuthentication No" yields "no".
                var m = System.Text.RegularExpressions.Regex.Match(line, @"^" + System.Text.RegularExpressions.Regex.Escape(key) + @"\s+(\S+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (m.Success) return m.Groups[1].Value.ToLowerInvariant();
            }
        // Null means no file sets the directive, and the caller applies the default.
        return null;
    }

    /// <summary>`lsblk -sno TYPE` für die Root-Layer-Kette → true, sobald irgendwo `crypt` steht (dm-crypt/LUKS).</summary>
    public static bool IsCryptChain(string? lsblkTypes) => lsblkTypes?.Split('\n').Any(l => l.Trim() == "crypt") == true;

    /// <summary>EFI-Variable SecureBoot-{GUID}: 4 Bytes Attribute + 1 Datenbyte; true nur bei Datenbyte 1.</summary>
    public static bool SecureBootFromEfiVar(byte[]? data) => data is { Length: >= 5 } && data[^1] == 1;

    /// <summary>dpkg-Log → Tage seit der letzten Installation/Aktualisierung; null, wenn keine solche Zeile vorkommt.</summary>
    public static int? PatchAgeDays(string? dpkgLog, DateTime now)
    {
        if (dpkgLog == null) return null;
        DateTime? last = null;
        foreach (var line in dpkgLog.Split('\n'))
        {
            var m = System.Text.RegularExpressions.Regex.Match(line, @"^(\d{4}-\d{2}-\d{2}) \d{2}:\d{2}:\d{2} (upgrade|install) ");
            // Keeps the latest date of any install or upgrade line; the time of day is matched but
            // not used.
            if (m.Success && DateTime.TryParse(m.Groups[1].Value, out var d) && (!last.HasValue || d > last.Value)) last = d;
        }
        // A line dated three days before now gives 3; log dates after now are clamped to 0.
        return last.HasValue ? Math.Max(0, (int)(now.Date - last.Value.Date).TotalDays) : null;
    }

    // ── Zusammenführung ──

    /// <summary>Linux-Posture: Root-Verschlüsselung, Firewall, apt/dpkg, ausgewertete sshd_config, efivars, TPM.</summary>
    public static Dictionary<string, string> CollectLinux(Func<DateTime>? now = null)
    {
        var f = new Dictionary<string, string>();
        // The now delegate lets callers fix the reference time; without it UTC now is used.
        var current = now?.Invoke() ?? DateTime.UtcNow;
        // Disk encryption is checked only when the root is a /dev/ block device; any other root
        // source leaves the field out.
        var rootSource = (Run("findmnt", "-no SOURCE /")?.Trim() ?? "");
        if (rootSource.StartsWith("/dev/"))
        {
            var chain = Run("lsblk", "-sno TYPE " + rootSource);
            if (chain != null) f["diskEncryption"] = B(IsCryptChain(chain));
        }
        // Any() stops at the first active service, so later services are not queried; an nft table
        // named sec_firewall also counts as an active firewall.
        var fwOn = new[] { "ufw", "firewalld", "nftables" }.Any(s => (Run("systemctl", "is-active " + s, 5000) ?? "").Trim() == "active") || (Run("nft", "list tables", 5000) ?? "").Contains("sec_firewall");
        f["firewall"] = B(fwOn);
        // Debug::NoLocking lets the simulation run without taking apt's lock; if apt-get is
        // missing, ParseApt returns (-1,-1) and both fields stay out.
        var apt = ParseApt(Run("apt-get", "-s -o Debug::NoLocking=1 upgrade", 40000));
        if (apt.total >= 0)
        {
            // Only pending security updates decide osUpToDate, not the total count.
            f["osUpToDate"] = B(apt.security == 0);
            f["pendingSecurityUpdates"] = apt.security.ToString();
        }
        var dpkgLogs = new List<string>();
        foreach (var l in new[] { "/var/log/dpkg.log", "/var/log/dpkg.log.1" }) { var t = Read(l); if (t != null) dpkgLogs.Add(t); }
        // With neither log readable the joined text is empty, PatchAgeDays returns null, and
        // patchAgeDays is omitted.
        var age = PatchAgeDays(string.Join("\n", dpkgLogs), current);
        if (age.HasValue) f["patchAgeDays"] = age.Value.ToString();
        var sshCfgs = new List<string>();
        // Drop-in files are sorted ordinally and placed before the main file, so under the
        // first-match rule they take precedence; an unreadable drop-in counts as empty.
        try { if (Directory.Exists("/etc/ssh/sshd_config.d")) sshCfgs.AddRange(Directory.GetFiles("/etc/ssh/sshd_config.d", "*.conf").OrderBy(x => x, StringComparer.Ordinal).Select(x => Read(x) ?? "")); } catch (IOException) { /* Verzeichnis nicht lesbar ⇒ nur Hauptdatei */ }
        var maintxt = Read("/etc/ssh/sshd_config");
        if (maintxt != null)
        {
            sshCfgs.Add(maintxt);
            // OpenSSH allows password authentication when the directive is absent, hence the "yes"
            // default; the field is set only when the main file is readable.
            f["sshPasswordAuth"] = B((SshOption(sshCfgs, "PasswordAuthentication") ?? "yes") == "yes");
        }
        try
        {
            // Ohne EFI ⇒ unbekannt; EFI ohne SecureBoot-Variable ⇒ aus.
            var efi = Directory.Exists("/sys/firmware/efi/efivars") ? Directory.GetFiles("/sys/firmware/efi/efivars", "SecureBoot-*").FirstOrDefault() : null;
            // A SecureBoot variable decides the value. EFI without that variable gives false, and
            // a system without EFI leaves the field out.
            if (efi != null) f["secureBoot"] = B(SecureBootFromEfiVar(File.ReadAllBytes(efi)));
            else if (Directory.Exists("/sys/firmware/efi")) f["secureBoot"] = "false";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The presence of the tpm0 device directory alone sets the TPM flag.
        f["tpm"] = B(Directory.Exists("/sys/class/tpm/tpm0"));
        return f;
    }

    /// <summary>Parser für macOS-Ausgaben: FileVault (`fdesetup status`) und Firewall (`socketfilterfw --getglobalstate`).</summary>
    public static bool FileVaultOn(string? fdesetup) => fdesetup?.Contains("FileVault is On", StringComparison.OrdinalIgnoreCase) == true;
    public static bool FirewallOn(string? socketfilterfw) => socketfilterfw is not null && (socketfilterfw.Contains("enabled", StringComparison.OrdinalIgnoreCase) || socketfilterfw.Contains("State = 1") || socketfilterfw.Contains("State = 2"));
    /// <summary>`softwareupdate -l`: Anzahl offener Aktualisierungen und ob ein Sicherheits-/Empfohlen-Hinweis dabei ist. -1 bei fehlender Ausgabe.</summary>
    public static (int open, bool security) ParseSoftwareUpdate(string? o)
    {
        if (o == null) return (-1, false);
        // Each "* Label:" line counts as one open update.
        var open = System.Text.RegularExpressions.Regex.Matches(o, @"^\s*\* Label:", System.Text.RegularExpressions.RegexOptions.Multiline).Count;
        var sec = System.Text.RegularExpressions.Regex.IsMatch(o, @"Recommended:\s*YES", System.Text.RegularExpressions.RegexOptions.IgnoreCase) || o.Contains("Security", StringComparison.OrdinalIgnoreCase);
        return (open, sec);
    }
    /// <summary>`system_profiler SPiBridgeDataType`: true bei Secure Boot Full/Medium oder Apple Silicon.</summary>
    public static bool SecureBootMac(string? o) => o is not null && System.Text.RegularExpressions.Regex.IsMatch(o, @"Secure Boot:\s*(Full|Medium)", System.Text.RegularExpressions.RegexOptions.IgnoreCase) || o != null && o.Contains("Apple Silicon", StringComparison.OrdinalIgnoreCase);

    /// <summary>Sammlung auf macOS — ein bewusst langsamer Vorgang (überwiegend softwareupdate -l).</summary>
    public static Dictionary<string, string> CollectMac()
    {
        var f = new Dictionary<string, string>();
        var fv = Run("fdesetup", "status");
        if (fv != null) f["diskEncryption"] = B(FileVaultOn(fv));
        var fw = Run("/usr/libexec/ApplicationFirewall/socketfilterfw", "--getglobalstate");
        if (fw != null) f["firewall"] = B(FirewallOn(fw));
        var su = ParseSoftwareUpdate(Run("softwareupdate", "-l", 90000));
        if (su.open >= 0)
        {
            // On macOS any open update, not only security ones, clears osUpToDate.
            f["osUpToDate"] = B(su.open == 0);
        }
        var scr = Run("defaults", "read com.apple.screensaver askForPassword");
        if (scr != null) f["screenLock"] = B(scr.Trim() == "1");
        var hb = Run("system_profiler", "SPiBridgeDataType", 30000);
        if (hb != null) f["secureBoot"] = B(SecureBootMac(hb)); // Intel T2 / Apple Silicon
        // The TPM flag is set to true on every macOS device without any check.
        f["tpm"] = "true";
        var rl = Run("launchctl", "print-disabled system");
        // Remote desktop is reported off only when the screensharing service is listed as disabled
        // (true or disabled); if it is not listed, it is reported on.
        if (rl != null) f["remoteDesktop"] = B(!System.Text.RegularExpressions.Regex.IsMatch(rl, @"""com.apple.screensharing""\s*=>\s*(true|disabled)"));
        return f;
    }

    /// <summary>
    /// Platforms other than macOS and Linux get an empty dictionary.
    /// </summary>
    public static Dictionary<string, string> Collect() => OperatingSystem.IsMacOS() ? CollectMac()
        : OperatingSystem.IsLinux() ? CollectLinux()
        : new Dictionary<string, string>();
}
