using System.Diagnostics;
using System.Text;

namespace SecManager.Core.Util;

/// <summary>
/// Runs a PowerShell script (Windows PowerShell, elsewhere pwsh) without profile and returns its
/// standard output. Ok is false when PowerShell is missing, the time runs out or the exit code is not 0.
/// </summary>
public static class Ps
{
    public static (bool Ok, string Out) Run(string script, int timeoutSeconds)
    {
        var exe = OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh";
        // -EncodedCommand takes the script as Base64 of UTF-16LE, so no quoting can break it.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true })!;
            var o = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutSeconds * 1000)) { try { p.Kill(true); } catch (InvalidOperationException) { } return (false, ""); }
            return (p.ExitCode == 0, o.Result);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return (false, ""); }
    }

    /// <summary>The non-empty lines of an output, trimmed.</summary>
    public static IEnumerable<string> Lines(string? text) =>
        (text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
}
