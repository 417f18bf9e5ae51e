/*
 * Reports whether the process runs with administrator rights and applies minimal fixes for failed
 * compliance checks. Fixable narrows a report's failed results to the check ids that have an entry
 * in the fix table, and Fix runs that entry only on Windows with rights.
 */
using System.Security;
using System.Security.Principal;
using SecManager.Core.Compliance;
using SecManager.Core.Response;
using SecManager.Core.Util;

namespace SecManager.Core.Autopilot;

/// <summary>
/// Minimale, sichere Verbesserung je Prüfung – ohne den Rest der Einstellung zu verändern.
/// </summary>
public static class Hardening
{
    /// <summary>
    /// On Windows the Administrator role decides; elsewhere only the user name "root" counts.
    /// Listed errors give false.
    /// </summary>
    public static bool IsElevated()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            return Environment.UserName == "root";
        }
        catch (Exception ex) when (ex is InvalidOperationException or SecurityException) { return false; }
    }

    public static IReadOnlyList<(string Id, string Title)> Fixable(ComplianceReport? r)
    {
        // Returns an empty list off Windows or without a report.
        if (!OperatingSystem.IsWindows() || r is null) return new List<(string, string)>();
        return r.Results
            .Where(x => x.Status == CheckStatus.Fail && Fixes.ContainsKey(x.Def.Id))
            .Select(x => (x.Def.Id, x.Def.Title)).ToList();
    }

    public static ElevatedResult Fix(string id)
    {
        // An id without an entry in the table gets "no safe fix known".
        if (!OperatingSystem.IsWindows() || !Fixes.TryGetValue(id, out var verb))
            return new ElevatedResult(false, "Keine sichere Korrektur bekannt.");
        if (!IsElevated()) return new ElevatedResult(false, "Braucht Administratorrechte.");
        // The command text is passed to Ps.Run with 40, and only the first tuple item decides
        // success.
        var ok = Ps.Run(verb, 40).Item1;
        return new ElevatedResult(ok, ok ? "Korrigiert." : "Die Korrektur ist fehlgeschlagen.");
    }

    /// <summary>
    /// Keyed by check id: FW enables the firewall for all three profiles, and AV turns real-time
    /// monitoring back on.
    /// </summary>
    private static readonly Dictionary<string, string> Fixes = new()
    {
        ["FW"] = "Set-NetFirewallProfile -Profile Domain,Public,Private -Enabled True",
        ["AV"] = "Set-MpPreference -DisableRealtimeMonitoring $false",
    };
}
