using SecManager.Core.Util;

namespace SecManager.Core.Backup;

/// <summary>
/// VSS-Schattenkopie des Systemlaufwerks über WMI (Win32_ShadowCopy.Create). Braucht
/// Administratorrechte, deshalb ruft sie der erhöhte Hilfsprozess (<c>vss-create</c>) auf.
/// Ohne Windows oder bei einem Fehler: null.
/// </summary>
public sealed class WmiVssEngine : IVssEngine
{
    /// <summary>Legt die Schattenkopie an und liefert ihren Stammpfad (\\?\GLOBALROOT\Device\…\).</summary>
    public string? CreateSnapshot()
    {
        var (ok, output) = Ps.Run(
            "$r = Invoke-CimMethod -ClassName Win32_ShadowCopy -MethodName Create " +
            "-Arguments @{ Volume = $env:SystemDrive + '\\'; Context = 'ClientAccessible' } -ErrorAction Stop; " +
            "if ($r.ReturnValue -ne 0) { exit 1 }; " +
            "(Get-CimInstance Win32_ShadowCopy -Filter \"ID='$($r.ShadowID)'\").DeviceObject + '\\'", 170);
        var root = Ps.Lines(output).LastOrDefault();
        return ok && !string.IsNullOrEmpty(root) ? root : null;
    }
}
