/*
 * Checks and performs a small fixed set of administrator actions: adding or deleting an outbound
 * netsh firewall rule for one program, disabling or enabling named network adapters through
 * PowerShell, and creating a shadow copy. Validate is the gate: Execute calls it first and returns
 * its message unchanged, so nothing runs unless the request passes. RuleNameFor derives firewall
 * rule names from the program path, and the same normalised path feeds IsNeverBlocked and the
 * netsh call. HelperMain is the entry for the elevated child process: it decodes the request from
 * its command line, runs Execute and writes the result as JSON to a file that the launching
 * process waits for.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SecManager.Core.Ai;
using SecManager.Core.Util;

namespace SecManager.Core.Response;

/// <summary>
/// Aktionen, die Administratorrechte brauchen und deshalb NUR über einen erhöhten
/// Hilfsprozess laufen. Die Auswahl ist eng: Programm per Firewall sperren, Netzwerk
/// sperren, VSS-Schattenkopie. Jede Anfrage wird vor der Erhöhung strikt geprüft
/// (allowlisted) – der erhöhte Prozess nimmt einen Auftrag niemals ungeprüft entgegen
/// und baut nie aus Benutzereingaben Shell-Text zusammen.
/// </summary>
public static partial class ElevatedActions
{
    /// <summary>
    /// Every rule this class creates starts with this prefix; RuleRx repeats it literally, so both
    /// must change together.
    /// </summary>
    public const string RulePrefix = "SEC-Block-";
    /// <summary>
    /// Only these action names pass Validate; each one has its own branch in both Validate and
    /// Execute.
    /// </summary>
    public static readonly string[] Allowed = ["firewall-block", "firewall-unblock", "net-disable", "net-enable", "vss-create"];

    /// <summary>
    /// Matches exactly the names RuleNameFor produces: the prefix plus eight upper-case hex digits,
    /// since Convert.ToHexString emits upper case.
    /// </summary>
    [GeneratedRegex(@"^SEC-Block-[0-9A-F]{8}$")]
    private static partial Regex RuleRx();
    /// <summary>
    /// Allows 1 to 64 letters, digits, spaces and . _ - ( ) #; the set has no quote characters, so
    /// a name fits inside the single quotes that Execute puts around it in the PowerShell command.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9 ._\-()#]{1,64}$")]
    private static partial Regex AdapterRx();

    public static string RuleNameFor(string programPath)
    {
        // Hashes the lower-cased full path, so "C:\Tools\App.exe" and "c:\tools\.\app.exe" both
        // normalise to c:\tools\app.exe and give the same rule name: the first eight hex
        // characters of its SHA-256 follow the prefix.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(programPath).ToLowerInvariant()));
        return RulePrefix + Convert.ToHexString(digest)[..8];
    }

    /// <summary>
    /// Programme, die nie blockiert werden: geschützte Programme und alles unter
    /// dem Microsoft-Ordner der gemeinsamen Anwendungsdaten.
    /// </summary>
    public static bool IsNeverBlocked(string path)
    {
        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Ein Pfad, der sich nicht normieren lässt, wird nie gesperrt; der Aufrufer
            // behandelt das als „nicht blockierbar“.
            return true;
        }
        // The check runs on the normalised path, so relative or dotted spellings of a protected
        // path are recognised too.
        if (ResponseExecutor.IsProtected(full)) return true;
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // The appended backslash limits the match to the contents of the Microsoft folder; a
        // sibling such as ...\MicrosoftTools\x.exe does not start with ...\Microsoft\ and stays
        // blockable.
        return full.StartsWith(System.IO.Path.Combine(programData, "Microsoft") + "\\",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Prüft eine Anfrage vollständig. Gibt null zurück oder eine Fehlermeldung.</summary>
public static string? Validate(ElevatedRequest r, Func<IEnumerable<string>>? adapters = null)
    {
        // Missing arguments read as empty strings, which then fail the per-action checks instead
        // of throwing.
        string A(string k) => r.Args.GetValueOrDefault(k) ?? "";
        if (!Allowed.Contains(r.Action)) return "Unbekannte Aktion.";
        switch (r.Action)
        {
            case "firewall-block":
            {
                var program = A("program");
                // Syntax checks come first (rooted, ends in .exe, no double quote), so the
                // file-system checks below only run on paths that pass them.
                if (!System.IO.Path.IsPathRooted(program) || !program.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || program.Contains('"'))
                    return "Ungültiger Programmpfad.";
                if (IsNeverBlocked(program)) return "Dieses Programm gehört zum System oder zur Sicherheitssoftware und wird nie blockiert.";
                if (!File.Exists(program)) return "Programm existiert nicht.";
                // The caller must send the rule name that RuleNameFor computes for this exact
                // program, so a rule name and a program path cannot be paired freely; Execute then
                // uses the name as given.
                if (A("rule") != RuleNameFor(program)) return "Regelname passt nicht zum Programm.";
                return null;
            }
            case "firewall-unblock":
                // Unblocking accepts only names in this class's own format, so netsh delete is
                // only ever asked to remove SEC-Block- rules.
                return RuleRx().IsMatch(A("rule")) ? null : "Ungültiger Regelname.";
            case "net-disable":
            case "net-enable":
            {
                // Empty segments are dropped: "Ethernet||WLAN|" yields two names.
                var names = A("adapters").Split('|', StringSplitOptions.RemoveEmptyEntries);
                if (names.Length > 8 || names.Length == 0) return "Ungültige Adapterliste.";
                if (names.Any(n => !AdapterRx().IsMatch(n))) return "Ungültiger Adaptername.";
                // The adapters delegate replaces the live PowerShell query; names are compared
                // case-insensitively, so "ethernet" matches an adapter listed as "Ethernet".
                var known = (adapters ?? ListAdapters)().ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (names.Any(n => !known.Contains(n))) return "Adapter unbekannt.";
                // Wiederherstell-Zeit: 0 = keine; sonst Minuten bis 4h
                if (r.Action == "net-disable" && !(int.TryParse(A("restoreMinutes"), out var m) && m >= 0 && m <= 240))
                    return "Ungültige Wiederherstell-Zeit.";
                return null;
            }
            case "vss-create":
                // Shadow copies take no arguments, so there is nothing to check.
                return null;
            default:
                return "Nicht unterstützt.";
        }
    }

    /// <summary>
    /// Each output line is trimmed and blank lines are dropped, leaving one adapter name per entry
    /// for the lookup in Validate.
    /// </summary>
    public static IEnumerable<string> ListAdapters() =>
        Ps.Lines(Ps.Run("Get-NetAdapter -ErrorAction SilentlyContinue | ForEach-Object { $_.Name }", 20).Item2)
          .Select(s => s.Trim()).Where(s => s.Length > 0);

    /// <summary>
    /// Führt eine (bereits geprüfte) Anfrage aus. Gibt das Ergebnis zurück – interim für
    /// die Phase, die sofort zurückkommt (Netzwerk aus), bevor das Zeitfenster abläuft.
    /// </summary>
    public static ElevatedResult Execute(ElevatedRequest r,
        Func<string, string[], (int code, string output)>? run = null,
        Func<IEnumerable<string>>? adapters = null,
        Action<ElevatedResult>? interim = null,
        Action<TimeSpan>? sleep = null)
    {
        string A(string k) => r.Args.GetValueOrDefault(k) ?? "";
        // Validation runs again here because the elevated helper receives the request from its
        // command line and cannot rely on the launcher's check.
        if (Validate(r, adapters) is { } err) return new(false, err);
        // run can be injected; by default each command goes through RunProcess.
        run ??= RunProcess;
        switch (r.Action)
        {
            case "firewall-block":
            {
                // The full path passed to netsh is normalised the same way RuleNameFor hashed it,
                // so the rule name and its program stay consistent.
                var rule = A("rule"); var program = Path.GetFullPath(A("program"));
                var (code, output) = run("netsh.exe",
                    ["advfirewall", "firewall", "add", "rule", "name=" + rule, "dir=out", "action=block",
                     "program=" + program, "enable=yes", "profile=any"]);
                return code == 0
                    ? new(true, $"Ausgehende Verbindungen von „{Path.GetFileName(program)}“ sind blockiert (Regel {rule}).")
                    : new(false, "Regel konnte nicht gesetzt werden: " + Short(output));
            }
            case "firewall-unblock":
            {
                var (code, output) = run("netsh.exe", ["advfirewall", "firewall", "delete", "rule", "name=" + A("rule")]);
                return code == 0 ? new(true, "Firewall-Regel entfernt.")
                                 : new(false, "Regel konnte nicht entfernt werden: " + Short(output));
            }
            case "net-disable":
            {
                var names = A("adapters").Split('|', StringSplitOptions.RemoveEmptyEntries);
                // Cannot throw here: Validate has already confirmed an integer from 0 to 240.
                var minutes = int.Parse(A("restoreMinutes"));
                foreach (var n in names)
                {
                    var (code, output) = run("powershell.exe",
                        ["-NoProfile", "-NonInteractive", "-Command", $"Disable-NetAdapter -Name '{n}' -Confirm:$false -ErrorAction Stop"]);
                    // Stops at the first failure; adapters disabled before it stay disabled, and
                    // no timer is started.
                    if (code != 0) return new(false, $"Adapter „{n}“ konnte nicht deaktiviert werden: " + Short(output));
                }
                // A value of 0 means the adapters are only restored manually.
                if (minutes <= 0)
                    return new(true, $"{names.Length} Netzwerkadapter deaktiviert. Wieder aktivieren: Seite „Absicherung“ › „Netzwerk wieder aktivieren“.");
                // interim reports success before the wait; in HelperMain it writes the result
                // file, so the waiting launcher can return while this process sleeps.
                interim?.Invoke(new(true, $"{names.Length} Netzwerkadapter deaktiviert; sie werden nach {minutes} Minuten automatisch wieder aktiviert."));
                (sleep ?? Thread.Sleep)(TimeSpan.FromMinutes(minutes));
                // Re-enabling uses SilentlyContinue and ignores exit codes, so the final result
                // reports success regardless of them.
                foreach (var n in names)
                    run("powershell.exe", ["-NoProfile", "-NonInteractive", "-Command",
                        $"Enable-NetAdapter -Name '{n}' -Confirm:$false -ErrorAction SilentlyContinue"]);
                return new(true, $"Netzwerk war {minutes} Minuten getrennt und ist wieder aktiv.");
            }
            case "net-enable":
            {
                foreach (var n in A("adapters").Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    var (code, output) = run("powershell.exe",
                        ["-NoProfile", "-NonInteractive", "-Command", $"Enable-NetAdapter -Name '{n}' -Confirm:$false -ErrorAction Stop"]);
                    if (code != 0) return new(false, $"Adapter „{n}“ konnte nicht aktiviert werden: " + Short(output));
                }
                return new(true, "Netzwerkadapter aktiviert.");
            }
            case "vss-create":
            {
                // A null snapshot id counts as failure.
                var id = new Backup.WmiVssEngine().CreateSnapshot();
                return id is not null
                    ? new(true, "Schattenkopie angelegt: " + id)
                    : new(false, "Schattenkopie konnte nicht angelegt werden.");
            }
            default:
                return new(false, "Nicht unterstützt.");
        }
    }

    /// <summary>
    /// Caps tool output at 200 characters for the message; shorter output is trimmed.
    /// </summary>
    private static string Short(string s) => s.Length > 200 ? s[..200] : s.Trim();

    private static (int, string) RunProcess(string file, string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(file)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
        };
        // ArgumentList passes each element as its own argument, so a rule name or path is never
        // split or re-parsed by a shell.
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi)!;
        // Standard output and standard error are joined, so a failure message from either stream
        // ends up in the result.
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit(120_000);
        // If the process has not exited after 120 seconds, the code is reported as -1, which
        // callers treat as failure.
        return (p.HasExited ? p.ExitCode : -1, output);
    }

    /// <summary>
    /// Einstiegspunkt des erhöhten Hilfsprozesses (`--elevated &lt;base64&gt; &lt;ergebnisdatei&gt;`).
    /// Erwartet einen geprüften Auftrag, führt ihn aus und gibt Exitcode 0/1 (2 bei unlesbarem Aufruf).
    /// </summary>
    public static int HelperMain(string[] args)
    {
        try
        {
            var idx = Array.IndexOf(args, "--elevated");
            // Two values must follow the flag: for ["--elevated", b64, file], idx is 0 and idx + 2
            // = 2 is a valid index; if either value is missing, the call returns 2.
            if (idx < 0 || idx + 2 >= args.Length) return 2;
            var resultPath = args[idx + 2];
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(args[idx + 1]));
            var request = JsonSerializer.Deserialize<ElevatedRequest>(json);
            // early records that interim has already written the result file, so the final result
            // does not overwrite the one the launcher may already have read.
            bool early = false;
            var result = request is null ? new ElevatedResult(false, "Anfrage nicht lesbar.")
                : Execute(request, interim: r =>
                {
                    File.WriteAllText(resultPath, JsonSerializer.Serialize(r));
                    early = true;
                });
            if (!early) File.WriteAllText(resultPath, JsonSerializer.Serialize(result));
            // Exit codes: 0 on success, 1 when the action failed or the request was null; the
            // catch below maps decode, JSON and file errors to 2.
            return result.Ok ? 0 : 1;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or IOException or UnauthorizedAccessException)
        {
            return 2;
        }
    }
}
