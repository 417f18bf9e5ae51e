/*
 * Locates the system's MpCmdRun.exe scanner and runs it on one file, turning its exit code and
 * console text into a DefenderResult. ScanAsync repeats the lookup on every call. If no executable
 * is found it returns Unavailable without starting a process. A start failure or an unmapped exit
 * code gives Failed, and cancellation kills the scanner and rethrows.
 */
using System.Diagnostics;
using System.IO;

namespace SecManager.Core.Engine;

public enum DefenderOutcome { Unavailable, Clean, ThreatFound, Failed }

public sealed record DefenderResult(DefenderOutcome Outcome, string Output);

/// <summary>
/// Ruft den eingebauten Defender-Scanner (MpCmdRun.exe) für eine einzelne
/// Datei auf – bewusst KEINE PowerShell, kein Umweg über die WMI-Kriminalistik
/// der Defender-Cmdlets. Eine Zeile, ein Blick in den Rückgabewert reicht.
/// </summary>
public static class DefenderBridge
{
    /// <summary>Aktuellste MpCmdRun.exe des Systems oder null, wenn Defender fehlt (z. B. Serverkern ohne Feature).</summary>
    public static string? FindMpCmdRun()
    {
        string platform = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Microsoft", "Windows Defender", "Platform");
        // Subfolder names are sorted descending as text, ignoring case, and the first one that
        // contains MpCmdRun.exe wins; the Program Files location below is the fallback.
        if (Directory.Exists(platform))
        {
            // Der Plattform-Ordner hat die Form "<Versionsnummer>-<Patch>" (Beispiel
            // "4.18.25040.2-0").
            string? latest = Directory.EnumerateDirectories(platform)
                .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)
                .Select(d => Path.Combine(d, "MpCmdRun.exe"))
                .FirstOrDefault(File.Exists);
            if (latest != null) return latest;
        }
        string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Windows Defender", "MpCmdRun.exe");
        return File.Exists(legacy) ? legacy : null;
    }

    public static async Task<DefenderResult> ScanAsync(string path, CancellationToken ct = default)
    {
        string? exe = FindMpCmdRun();
        if (exe == null)
            return new DefenderResult(DefenderOutcome.Unavailable,
                "Microsoft Defender ist auf diesem System nicht verfügbar.");

        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Adding each argument separately lets the runtime quote a path containing spaces as a
        // single argument.
        foreach (string arg in new[] { "-Scan", "-ScanType", "3", "-File", path, "-DisableRemediation" })
            psi.ArgumentList.Add(arg);

        try
        {
            using var process = Process.Start(psi)!;
            // Both streams are read while the process runs, so a full output pipe cannot stall the
            // scanner during the wait.
            var outTask = process.StandardOutput.ReadToEndAsync(ct);
            var errTask = process.StandardError.ReadToEndAsync(ct);
            // Bei Abbruch den Scan-Prozess samt Kindprozessbaum beenden.
            try { await process.WaitForExitAsync(ct); }
            catch (OperationCanceledException) { try { process.Kill(entireProcessTree: true); } catch { /* längst fertig */ } throw; }
            string output = (await outTask + "\n" + await errTask).Trim();
            // Only 0 maps to Clean and only 2 to ThreatFound; any other code becomes Failed, with
            // the code placed before the scanner text.
            return process.ExitCode switch
            {
                0 => new DefenderResult(DefenderOutcome.Clean, output),
                2 => new DefenderResult(DefenderOutcome.ThreatFound, output),
                _ => new DefenderResult(DefenderOutcome.Failed, $"Defender beendete mit Code {process.ExitCode}.\n{output}"),
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only start failures are caught here; the rethrown OperationCanceledException reaches
            // the caller.
            return new DefenderResult(DefenderOutcome.Failed, "Defender konnte nicht gestartet werden: " + ex.Message);
        }
    }
}
