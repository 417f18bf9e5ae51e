/*
 * Command-line entry point for a device agent that enrolls with a master, reports the device's
 * security state, shows the stored state, fetches a VPN configuration and disconnects locally.
 * Main dispatches on the first argument, and most commands build a DeviceAgent through Create.
 * Create prepares the state directory, the key file path, the default transport and the posture
 * collector, and hands the agent the path of device.json. Every message is picked between German
 * and English by M, using the De flag computed once at startup. Exit codes are 0 for success, 1
 * for failure, 2 for usage errors, 3 when a fingerprint is still needed and 4 when the device is
 * not compliant.
 */
using System.Runtime.InteropServices;
using SecManager.Core.Devices;
using SecManager.Core.Util;

namespace SecManager.Agent;

public static class Program
{
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so German is chosen when the UI culture is German and
    /// SEC_LANG is not "en", or whenever SEC_LANG is "de". For example, culture "fr" with SEC_LANG
    /// "de" gives German, while culture "de" with SEC_LANG "en" gives English.
    /// </summary>
    static readonly bool De = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de"
        && Environment.GetEnvironmentVariable("SEC_LANG") != "en"
        || Environment.GetEnvironmentVariable("SEC_LANG") == "de";
    static string M(string de, string en) => De ? de : en;
    /// <summary>
    /// Resolution order is a non-empty SEC_AGENT_DIR first, then a per-OS default; the getter
    /// re-reads the variable on every access.
    /// </summary>
    public static string StateDir
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("SEC_AGENT_DIR");
            if (!string.IsNullOrEmpty(env)) return env;
            if (OperatingSystem.IsWindows())
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData), "SEC-Agent");
            if (OperatingSystem.IsMacOS())
                return "/Library/Application Support/SEC-Agent";
            return "/var/lib/sec-agent";
        }
    }

    /// <summary>
    /// Any platform that is neither macOS nor Windows is reported as "linux".
    /// </summary>
    public static string PlatformId => OperatingSystem.IsMacOS() ? "macos"
        : OperatingSystem.IsWindows() ? "windows" : "linux";

    /// <summary>
    /// The optional parameters let a caller substitute the transport and the posture source; when
    /// they are null, the pinned transport and the platform's collector are used.
    /// </summary>
    public static DeviceAgent Create(IDeviceTransport? net = null,
        Func<Dictionary<string, string>>? posture = null)
    {
        Directory.CreateDirectory(StateDir);
        // ??= keeps a KeyFile already assigned elsewhere and only fills in the state-directory
        // default when it is null.
        Secret.KeyFile ??= Path.Combine(StateDir, "secret.key");
        // On Unix the state directory is limited to owner read, write and execute; only an
        // IOException is swallowed, so the agent still starts in that case.
        if (!OperatingSystem.IsWindows())
            try { File.SetUnixFileMode(StateDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); }
            catch (IOException) { }
        var file = Path.Combine(StateDir, "device.json");
        net ??= new PinnedDeviceTransport();
        posture ??= OperatingSystem.IsWindows()
            ? (() => WindowsPosture.Collect()) : UnixPosture.Collect;
        return new DeviceAgent(file, net, posture, PlatformId)
        {
            OsVersion = OsVersionText(),
            OnCommand = (type, msg) =>
            {
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {M("Befehl vom Master", "command from master")}: {type}");
                if (type == "notify")
                {
                    Console.WriteLine("  » " + msg);
                    // Double quotes in the message become single quotes so that the text stays
                    // inside the one quoted argument passed to logger.
                    if (OperatingSystem.IsLinux()) UnixPosture.Run("logger", "-t sec-agent \"" + msg.Replace("\"", "'") + "\"", 20000);
                    return (true, M("Hinweis protokolliert", "notice logged"));
                }
                if (type is "scan" or "report")
                    return (true, M("Zustand neu erfasst", "state recorded again"));
                return (false, M("nicht unterstützt", "not supported"));
            }
        };
    }

    /// <summary>
    /// On Linux this takes VERSION_ID from /etc/os-release, with or without quotes; for example,
    /// VERSION_ID="22.04" yields 22.04. If there is no match or an IOException occurs, it falls
    /// back to Environment.OSVersion.
    /// </summary>
    static string OsVersionText()
    {
        if (OperatingSystem.IsLinux())
            try
            {
                var id = System.Text.RegularExpressions.Regex.Match(
                    File.ReadAllText("/etc/os-release"), "^VERSION_ID=\"?([^\"\\n]+)",
                    System.Text.RegularExpressions.RegexOptions.Multiline);
                if (id.Success) return id.Groups[1].Value;
            }
            catch (IOException) { }
        return Environment.OSVersion.Version.ToString();
    }

    static string? Opt(string[] a, string name)
    {
        var i = Array.IndexOf(a, "--" + name);
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }

    public static async Task<int> Main(string[] args)
    {
        // With no arguments the command is "help", which prints usage and exits 0.
        var cmd = args.FirstOrDefault() ?? "help";
        switch (cmd)
        {
            case "enroll":
            {
                // Each field from a parsed link takes precedence, and any field the link lacks
                // falls back to its own option separately.
                var link = EnrollLink.Parse(Opt(args, "link"));
                var url = link?.Url ?? Opt(args, "url");
                var fp = link?.Fingerprint ?? Opt(args, "fp");
                var code = link?.Code ?? Opt(args, "code");
                if (url == null || code == null)
                {
                    Console.Error.WriteLine(M(
                        "Aufruf: nemesis-agent enroll --url https://master:6889 --fp <SHA-256> --code <Code>  (oder --link secdev://…)",
                        "Usage: nemesis-agent enroll --url https://master:6889 --fp <SHA-256> --code <code>  (or --link secdev://…)"));
                    return 2;
                }
                // Without a fingerprint nothing is enrolled: the master's certificate fingerprint
                // is probed and printed so the user can compare it, and the process exits with 3.
                if (fp == null)
                {
                    var seen = await PinnedDeviceTransport.Probe(url);
                    Console.WriteLine(M("Fingerabdruck des Masters: ", "Master fingerprint: ") + seen
                        + M("\nBitte mit der Anzeige im Master vergleichen und mit --fp erneut aufrufen.",
                            "\nPlease compare with the master’s display and run again with --fp."));
                    return 3;
                }
                // --name and --model are optional and are passed as null when absent.
                var (ok, msg) = await Create().EnrollAsync(url, fp, code,
                    Opt(args, "name"), Opt(args, "model"));
                Console.WriteLine(msg);
                return ok ? 0 : 1;
            }
            case "run":
            {
                var dev = Create();
                if (!dev.State.Enrolled)
                {
                    Console.Error.WriteLine(M("Nicht angebunden. Zuerst: nemesis-agent enroll …", "Not enrolled. First run: nemesis-agent enroll …"));
                    return 2;
                }
                Console.WriteLine($"{M("NEMESIS Agent läuft. Meldeintervall: ", "NEMESIS agent running. Reporting interval: ")}{dev.State.IntervalSeconds} s");
                // With --once the agent checks in a single time and exits 0 if the status is
                // "compliant", otherwise 4.
                var once = args.Contains("--once");
                var (_, first) = await dev.CheckInAsync();
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {first} → {dev.State.Status}");
                if (once) return dev.State.Status == "compliant" ? 0 : 4;
                // The completion source is the stop signal. Setting e.Cancel keeps Ctrl+C from
                // killing the process, so Dispose still runs. TrySetResult tolerates both handlers
                // firing.
                var stop = new TaskCompletionSource();
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
                AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
                // Subscribed before Start so that every state change from the background loop is
                // printed.
                dev.Changed += () => Console.WriteLine(
                    $"[{DateTime.Now:HH:mm:ss}] {dev.State.Status} · {(dev.State.Access ? M("Zugriff erlaubt", "access allowed") : M("Zugriff verweigert", "access denied"))}");
                dev.Start();
                await stop.Task;
                dev.Dispose();
                return 0;
            }
            case "status":
            {
                // Prints the stored state without a check-in. It returns 1 when not enrolled, 0
                // when compliant and 4 otherwise.
                var st = Create().State;
                if (!st.Enrolled)
                {
                    Console.WriteLine(M("Nicht angebunden.", "Not enrolled."));
                    return 1;
                }
                Console.WriteLine($"{M("Master", "Master")}: {st.BaseUrl} ({st.MasterName})\n{M("Gerät", "Device")}: {st.DeviceId}\n{M("Zustand", "State")}: {st.Status} · {(st.Access ? M("Zugriff erlaubt", "access allowed") : M("Zugriff verweigert", "access denied"))}\n{M("Zuletzt gemeldet", "Last reported")}: {st.LastCheckin:g}");
                foreach (var f in st.Failed) Console.WriteLine("  ✗ " + f);
                if (st.LastError.Length > 0) Console.WriteLine("  ⚠ " + st.LastError);
                return st.Status == "compliant" ? 0 : 4;
            }
            case "posture":
            {
                // Collects and prints the posture values sorted by key, without sending anything
                // to the master.
                var posture = OperatingSystem.IsWindows()
                    ? WindowsPosture.Collect()
                    : UnixPosture.Collect();
                foreach (var k in posture.OrderBy(k => k.Key))
                    Console.WriteLine(k.Key + " = " + k.Value);
                return 0;
            }
            case "vpn":
            {
                // Konfiguration vom Master holen und als wg-quick-Datei ablegen;
                // --up schaltet den Tunnel an.
                var (vok, vpnText) = await Create().FetchVpnConfigAsync();
                // On failure the second value carries the error text, which goes to stderr.
                if (!vok) { Console.Error.WriteLine(vpnText); return 1; }
                // --out overrides the default path. The default on Linux and macOS is the wg-quick
                // config directory. The full path gives a bare file name its folder, and wg-quick
                // a path rather than an interface name.
                var path = Path.GetFullPath(Opt(args, "out") ?? (OperatingSystem.IsWindows()
                    ? Path.Combine(StateDir, "sec-vpn.conf") : "/etc/wireguard/sec-vpn.conf"));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, vpnText);
                // On Unix the written file is restricted to owner read and write.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                Console.WriteLine(M("VPN-Konfiguration gespeichert: ", "VPN configuration saved: ") + path);
                if (args.Contains("--up") && !OperatingSystem.IsWindows())
                {
                    // The tunnel is taken down first so that "up" also works when it is already
                    // running; the result of "down" is ignored. A null result from "up" prints an
                    // install hint instead.
                    UnixPosture.Run("wg-quick", "", 20000, ["down", path]);
                    Console.WriteLine(UnixPosture.Run("wg-quick", "", 20000, ["up", path])
                        ?? "wg-quick fehlt (apt install wireguard-tools)");
                }
                return 0;
            }
            case "unenroll":
                // Only the local enrollment is cleared, so the device entry remains on the master,
                // as the printed message says.
                Create().Unenroll();
                Console.WriteLine(M("Vom Master getrennt (lokal). Bitte zusätzlich im Master unter „Geräte“ entfernen.", "Disconnected locally. Please also remove it in the master under “Devices”."));
                return 0;
            case "version":
                Console.WriteLine("nemesis-agent " + typeof(Program).Assembly.GetName().Version);
                return 0;
            default:
                Console.WriteLine(M(@"NEMESIS Agent – meldet den Sicherheitszustand an einen NEMESIS Master.

  enroll --url U --fp F --code C   Gerät anbinden (oder --link secdev://…)
  run [--once]                     Zustand regelmäßig melden
  status                           Stand anzeigen
  posture                          erfasste Werte anzeigen (ohne zu melden)
  vpn [--up] [--out Datei]         WireGuard-Konfiguration holen (und starten)
  unenroll                         lokal trennen",
@"NEMESIS agent – reports the security state to a NEMESIS Master.

  enroll --url U --fp F --code C   connect the device (or --link secdev://…)
  run [--once]                     report the state regularly
  status                           show the current state
  posture                          show collected values (without reporting)
  vpn [--up] [--out file]          fetch the WireGuard configuration (and start it)
  unenroll                         disconnect locally"));
                // An unknown command prints the same usage text but returns 2, while an explicit
                // "help" returns 0.
                return cmd == "help" ? 0 : 2;
        }
    }
}
