using System.Text.RegularExpressions;

namespace SecManager.Core.Linux;

/// <summary>
/// Platform-independent parsing of Linux command output. Kept free of every ambient
/// read so the parsers are testable on every platform.
/// </summary>
public static class LinuxParsers
{
    public sealed record PasswdEntry(string Name, int Uid, string Shell);

    /// <summary>
    /// Returns one entry per line with at least seven colon fields and a numeric UID. Lines that
    /// fail either test are skipped, and null text gives an empty list.
    /// </summary>
    public static List<PasswdEntry> ParsePasswd(string text)
    {
        var entries = new List<PasswdEntry>();
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var fields = line.Split(':');
            // passwd(5) fields are name:pw:uid:gid:gecos:home:shell, so the UID is index 2 and the
            // shell is index 6.
            if (fields.Length >= 7 && int.TryParse(fields[2], out var uid))
                entries.Add(new PasswdEntry(fields[0], uid, fields[6]));
        }
        return entries;
    }

    /// <summary>A regular login account — not system users, not nologin shells.</summary>
    public static bool IsLoginAccount(PasswdEntry e)
        => (e.Uid == 0 || (e.Uid >= 1000 && e.Uid < 65534))
           && !e.Shell.EndsWith("nologin") && !e.Shell.EndsWith("/false") && e.Shell.Length > 0;

    /// <summary>name → member list, parsed from group(5).</summary>
    public static Dictionary<string, List<string>> ParseGroups(string text)
    {
        var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var f = line.Split(':');
            if (f.Length < 4) continue;
            // A repeated group name overwrites the earlier line. An empty member field yields an
            // empty list.
            groups[f[0]] = f[3].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
        return groups;
    }

    /// <summary>Members of the groups that grant administrative rights, plus root.</summary>
    public static List<string> AdminMembers(Dictionary<string, List<string>> groups)
    {
        // root is always reported, even when no group lists it. The set removes users who appear
        // in several admin groups and keeps ordinal order.
        var names = new SortedSet<string>(StringComparer.Ordinal) { "root" };
        foreach (var g in new[] { "sudo", "wheel", "admin" })
            if (groups.TryGetValue(g, out var members))
                foreach (var m in members) names.Add(m);
        return names.ToList();
    }

    public sealed record Listener(string Proto, string Address, int Port, string Process);

    /// <summary>
    /// Externally reachable listeners from "ss -tulnp". Loopback is dropped because a
    /// service bound to 127.0.0.1 is not attack surface.
    /// </summary>
    public static List<Listener> ParseSs(string text)
    {
        var result = new List<Listener>();
        foreach (var line in (text ?? "").Split('\n'))
        {
            var f = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // ss: Netid State Recv-Q Send-Q Local Peer [Process]
            if (f.Length < 5 || !(f[0].StartsWith("tcp") || f[0].StartsWith("udp"))) continue;
            // LastIndexOf is used because IPv6 addresses contain colons. For example, "[::]:22"
            // gives address "::" and port 22.
            var colon = f[4].LastIndexOf(':');
            if (colon < 0) continue;
            // Wildcard ports such as "*" fail to parse and the line is dropped.
            if (!int.TryParse(f[4][(colon + 1)..], out var port)) continue;
            var address = f[4][..colon].Trim('[', ']');
            // Any 127.x.x.x address and ::1 count as loopback.
            if (address == "127.0.0.1" || address == "::1" || address.StartsWith("127.")) continue;
            // Takes the first process name from a "users:((\"sshd\",pid=…))" block, or "" when
            // there is none.
            var proc = Regex.Match(line, "users:\\(\\(\"([^\"]+)\"");
            result.Add(new Listener(f[0].StartsWith("tcp") ? "tcp" : "udp", address, port,
                proc.Success ? proc.Groups[1].Value : ""));
        }
        return result.DistinctBy(l => (l.Proto, l.Port, l.Process)).OrderBy(l => l.Port).ToList();
    }

    /// <summary>
    /// "uint32 30" → 30. GVariants of type int come back as eg "3" or "uint32 30"; the
    /// last integer on the line is the value.
    /// </summary>
    public static int? ParseGsettingsInt(string s)
    {
        // Anchored at the end of the line, so "uint32 30" gives 30 and "-5" gives -5. Text with no
        // trailing integer gives null.
        var m = Regex.Match(s ?? "", "(-?\\d+)\\s*$");
        return m.Success && int.TryParse(m.Groups[1].Value, out var v) ? v : null;
    }

    /// <summary>"true"/"false" → bool; anything else → null (key unset or schema absent).</summary>
    public static bool? ParseGsettingsBool(string s) => (s ?? "").Trim() switch
    {
        "true" => true,
        "false" => false,
        _ => null,
    };

    /// <summary>
    /// systemctl list-unit-files --type=service --state=enabled --no-legend, first
    /// column per line.
    /// </summary>
    public static List<string> ParseUnitFiles(string text)
        => (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length >= 1 && p[0].Contains('.')).Select(p => p[0]).ToList();

    /// <summary>dpkg-query -W -f '${Package}\t${Version}\n' (or rpm -qa with the same layout): name and version per line.</summary>
    public static List<(string Name, string Version)> ParsePackages(string text)
        => (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split('\t')).Where(p => p.Length >= 2 && p[0].Length > 0)
            .Select(p => (Name: p[0].Trim(), Version: p[1].Trim())).ToList();

    /// <summary>Cron entries: non-empty, non-comment, non-assignment lines.</summary>
    public static List<string> ParseCron(string text)
        => (text ?? "").Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && l[0] != '#' && !Regex.IsMatch(l, @"^[A-Za-z_]+\s*="))
            .Select(l => Regex.Replace(l, @"\s+", " "))
            .ToList();

    /// <summary>nmcli -f ACTIVE,SSID,SECURITY dev wifi: "yes:ssid:WPA2" → WPA2.</summary>
    public static string? ParseActiveWifiSecurity(string text)
    {
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            // "ja:" covers German-locale output of the ACTIVE column.
            if (!line.StartsWith("yes:") && !line.StartsWith("ja:")) continue;   // locale
            var f = line.Split(':');
            // The last field is taken so that extra colons earlier in the line do not shift it.
            // Only the first active line counts.
            if (f.Length >= 3) return f[^1].Trim();
        }
        return null;
    }

    /// <summary>(severity, message). severity: 0=ok, 1=warning, 2=problem.</summary>
    public static (int Severity, string Message) RateWifi(string? security)
    {
        // null means no active Wi-Fi line was found, which is rated ok.
        if (security is null) return (0, "Kabelgebunden oder kein WLAN aktiv.");
        var s = security.ToUpperInvariant();
        // An empty or "--" security field means an open network.
        if (s is "" or "--") return (2, "WLAN ist offen (unverschlüsselt).");
        // Any WPA2/WPA3 mention is checked before WEP and wins. Other values, such as plain WPA1,
        // fall through to a warning.
        if (s.Contains("WPA3") || s.Contains("WPA2")) return (0, $"WLAN mit {security}.");
        if (s.Contains("WEP")) return (2, "WLAN mit WEP ist unsicher.");
        return (1, $"WLAN mit veraltetem Verfahren: {security}.");
    }
}
