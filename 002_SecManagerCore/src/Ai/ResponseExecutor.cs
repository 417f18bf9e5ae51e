/*
 * Gates and carries out response actions on files and processes. Execute checks, in a fixed order,
 * the kill switch, the policy decision, the allowlist and a non-blank approver. For file and
 * process actions it also requires a rooted, unprotected target that appears in the observed event
 * text, and only then dispatches to ScanTarget, Quarantine or Terminate. Every outcome of Execute,
 * refusals and dry runs included, passes through one local wrapper that appends to the optional
 * audit log. Quarantine stores a file under a random 32-hex-digit token, which Rollback later uses
 * to move it back.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SecManager.Core.Ai;

/// <summary>
/// Einziger Ort, der Maßnahmen ausführt. Prüft Notaus, Policy und Allowlist erneut und
/// verlangt eine freigebende Person. Jede Ausführung landet im Prüfprotokoll.
/// </summary>
public sealed class ResponseExecutor : IActionExecutor
{
    /// <summary>Verkleinerte Allowlist: kein Shell, kein PowerShell, keine Ausschlusssetzung.</summary>
    public static readonly ActionType[] Allowlist =
    [
        ActionType.Notify, ActionType.ScanFile, ActionType.QuarantineFile, ActionType.TerminateProcess,
    ];

    /// <summary>
    /// Resolved once when the type initialises; a folder the platform reports as an empty string is
    /// skipped by the length filter in IsProtected.
    /// </summary>
    private static readonly string[] ProtectedPrefixes =
    [
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
    ];

    /// <summary>
    /// Read through a delegate on each Execute call, so a kill switch switched on after
    /// construction applies to the next call.
    /// </summary>
    private readonly Func<AiSettings> _settings;
    private readonly string _quarantineDir;
    private readonly AiAuditLog? _audit;
    /// <summary>
    /// Maps a file path to a result message; when null, ScanTarget still reports success with a
    /// note that no scanner exists.
    /// </summary>
    private readonly Func<string, string>? _scan;

    public ResponseExecutor(Func<AiSettings> settings, string quarantineDir,
        AiAuditLog? audit = null, Func<string, string>? scan = null)
    { _settings = settings; _quarantineDir = quarantineDir; _audit = audit; _scan = scan; }

    /// <summary>Schutz vor Selbst-Bekämpfung: ausführbare Datei der Lösung selbst.</summary>
    public static bool IsSelf(string fullPath)
    {
        var self = Environment.ProcessPath;
        // Without a known host path nothing is treated as self.
        if (string.IsNullOrEmpty(self)) return false;
        if (string.Equals(fullPath, self, StringComparison.OrdinalIgnoreCase)) return true;
        // Besides the exact executable, any file in the host's directory whose name starts with
        // one of the two prefixes counts as self, e.g. SecManager.Core.dll next to the exe.
        var dir = Path.GetDirectoryName(fullPath);
        return string.Equals(dir, Path.GetDirectoryName(self), StringComparison.OrdinalIgnoreCase)
            && (Path.GetFileName(fullPath).StartsWith("SecManager", StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(fullPath).StartsWith("NEMESIS-Shield", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Schutz kritischer Bereiche + Reparse-Punkte + Kurznamen.</summary>
    public static bool IsProtected(string path)
    {
        string full;
        // A path that cannot be normalised counts as protected, so malformed input is refused
        // instead of acted on.
        try { full = Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return true; }
        // A bare drive root such as C:\ has three characters and is refused here.
        if (full.Length < 4) return true;                       // sehr kurz: riskant
        if (IsSelf(full)) return true;                          // keine Selbst-Bekämpfung
        // A tilde followed by a digit, as in PROGRA~1, is an 8.3 short name that could reach a
        // protected folder without matching the prefixes below.
        if (Regex.IsMatch(full, @"~\d")) return true;           // Kurznamen-Aliasing
        // Only existing files are checked for reparse points; failing to read the attributes also
        // counts as protected.
        try { if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
        // The trailing backslash makes the match whole-folder: with C:\Windows, C:\Windows\x.exe
        // matches but C:\WindowsApps\x.exe does not.
        return ProtectedPrefixes.Where(p => p.Length > 0)
            .Any(p => full.StartsWith(p.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase));
    }

    public ExecResult Execute(ProposedAction action, Decision decision, bool dryRun,
        string approvedBy, IEnumerable<string> observedText)
    {
        // Alles läuft über eine einzige Ergebnis-Hülle, damit jeder Ausgang im Prüfprotokoll
        // landet (Auslösung, Ablehnung, Testlauf) – nicht nur die echte Ausführung.
        ExecResult Audited(ExecResult r)
        {
            // Category is "dryrun" for any dry run, "execute" for a successful non-Notify action,
            // and "attempt" for refusals, failures and Notify.
            _audit?.Append(dryRun ? "dryrun" : r.Ok && action.Type != ActionType.Notify ? "execute" : "attempt",
                new
                {
                    Action = action.Type.ToString(),
                    r.Ok,
                    r.Message,
                    ApprovedBy = approvedBy,
                    Decision = decision.ToString()
                });
            return r;
        }

        // The kill switch is checked first, so while it is active no policy decision or approver
        // can lead to an action.
        if (_settings().KillSwitch) return Audited(new(false, "Notaus ist aktiv."));
        if (decision is Decision.Deny or Decision.ShowOnly)
            return Audited(new(false, "Die Policy erlaubt keine Ausführung."));
        if (!Allowlist.Contains(action.Type)) return Audited(new(false, "Maßnahmentyp wird hier nicht unterstützt."));
        if (string.IsNullOrWhiteSpace(approvedBy)) return Audited(new(false, "Keine freigebende Person angegeben."));

        // Erkannte Werte sind nur Daten: nichts daraus wird ausgeführt.
        if (action.Type == ActionType.Notify) return Audited(new(true, "Hinweis angezeigt."));

        var target = action.Target;
        // Relative paths are refused before IsProtected, because GetFullPath would resolve them
        // against the current directory.
        if (!Path.IsPathRooted(target)) return Audited(new(false, "Ziel ist kein vollständiger Pfad."));
        if (IsProtected(target)) return Audited(new(false, "Ziel liegt in einem geschützten Bereich."));
        // The target must occur, case-insensitively, inside at least one observed text; an empty
        // sequence therefore refuses every file or process action.
        if (!observedText.Any(t => t.Contains(target, StringComparison.OrdinalIgnoreCase)))
            return Audited(new(false, "Ziel kommt in den beobachteten Ereignissen nicht vor."));

        return Audited(action.Type switch
        {
            ActionType.ScanFile => ScanTarget(target, dryRun),
            ActionType.QuarantineFile => Quarantine(target, dryRun),
            ActionType.TerminateProcess => Terminate(target, dryRun),
            _ => new ExecResult(false, "Nicht unterstützt."),
        });
    }

    /// <summary>
    /// Prüft die Datei mit dem übergebenen Scanner. Testlauf vorhanden.
    /// </summary>
    private ExecResult ScanTarget(string target, bool dry)
    {
        if (!File.Exists(target)) return new(false, "Datei existiert nicht.");
        // A dry run wins over a missing scanner and never calls the scanner.
        if (dry || _scan == null)
            return new(true, dry ? "Testlauf: Datei würde geprüft." : "Kein Scanner verfügbar.");
        return new(true, _scan(target));
    }

    /// <summary>
    /// Quarantäne: wird nur verschoben, nicht gelöscht. Mit Prüfsumme und Ursprungspfad,
    /// wiederherstellbar.
    /// </summary>
    private ExecResult Quarantine(string target, bool dry)
    {
        if (!File.Exists(target)) return new(false, "Datei existiert nicht.");
        if (dry) return new(true, "Testlauf: Datei würde in die Quarantäne verschoben.");
        try
        {
            Directory.CreateDirectory(_quarantineDir);
            // The "N" format yields 32 hex digits without dashes, exactly what Rollback accepts as
            // a token.
            var id = Guid.NewGuid().ToString("N");
            string sha;
            // Hash and sidecar are written before the move, so a moved file always has its
            // original path recorded.
            using (var fs = File.OpenRead(target)) sha = Convert.ToHexString(SHA256.HashData(fs));
            var meta = Path.Combine(_quarantineDir, id + ".json");
            File.WriteAllText(meta, JsonSerializer.Serialize(new { original = target, movedAt = DateTime.UtcNow, sha256 = sha }));
            // If the move fails, the sidecar is removed and the original exception is rethrown.
            try { File.Move(target, Path.Combine(_quarantineDir, id + ".qf")); }
            catch { try { File.Delete(meta); } catch (IOException) { } throw; }
            // The third value is the token for Rollback.
            return new(true, "Datei in die Quarantäne verschoben (wiederherstellbar).", id);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return new(false, "Verschieben nicht möglich: " + e.GetType().Name); }
    }

    /// <summary>Stellt eine Datei aus der Quarantäne an ihren ursprünglichen Ort zurück.</summary>
    public ExecResult Rollback(string token)
    {
        // Requiring exactly 32 hex digits keeps separators or ".." out of the paths combined
        // below.
        if (token.Length != 32 || !token.All(Uri.IsHexDigit)) return new(false, "Ungültiges Rücknahme-Kennzeichen.");
        var meta = Path.Combine(_quarantineDir, token + ".json");
        var obj = Path.Combine(_quarantineDir, token + ".qf");
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(meta));
            var orig = doc.RootElement.GetProperty("original").GetString()!;
            // An existing file at the original location is never overwritten.
            if (File.Exists(orig)) return new(false, "Am ursprünglichen Ort liegt bereits eine Datei.");
            Directory.CreateDirectory(Path.GetDirectoryName(orig)!);
            // The sidecar is deleted only after a successful move, so a failed move leaves the
            // record in place for a retry.
            File.Move(obj, orig);
            File.Delete(meta);
            _audit?.Append("rollback", new { token });
            return new(true, "Datei wiederhergestellt.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException)
        { return new(false, "Wiederherstellung nicht möglich: " + e.GetType().Name); }
    }

    /// <summary>
    /// Beendet Prozesse anhand ihres ausgeführten Pfads; der eigene Prozess ist ausgenommen,
    /// bei mehr als 5 Treffern wird nichts beendet.
    /// </summary>
    private static ExecResult Terminate(string target, bool dry)
    {
        var self = Environment.ProcessId;
        var procs = new List<Process>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Matching uses the main module's full path; processes whose module cannot be
                // read, such as exited or access-denied ones, are skipped.
                if (p.Id != self && string.Equals(p.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                {
                    procs.Add(p);
                    continue;
                }
            }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            // Non-matching processes are disposed at once; matched ones are disposed later on
            // every branch.
            p.Dispose();
        }
        if (procs.Count == 0) return new(false, "Kein laufender Prozess mit diesem Pfad gefunden.");
        // With more than five matches nothing is terminated, not even in a dry run.
        if (procs.Count > 5) { procs.ForEach(v => v.Dispose()); return new(false, "Zu viele passende Prozesse (mehr als 5)."); }
        if (dry) { var n = procs.Count; procs.ForEach(v => v.Dispose()); return new(true, $"Testlauf: {n} Prozess(e) würden beendet."); }
        int done = 0;
        foreach (var p in procs)
        {
            // Only the matched process is killed, not its children; a failed kill just does not
            // count.
            try { p.Kill(entireProcessTree: false); done++; }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            finally { p.Dispose(); }
        }
        // Success needs at least one kill: three matches with one failure give Ok true and "2
        // Prozess(e) beendet.".
        return new(done > 0, $"{done} Prozess(e) beendet.");
    }
}
