using System.Runtime.Versioning;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SecManager.Core.Devices;

/// <summary>
/// Posture-Sammlung des Device-Agent. EIN kombiniertes PowerShell-Skript erfasst die am Gerät
/// messbaren Felder; Bildschirmsperre und RDP werden nativ aus der Registry gelesen. Was das Skript nicht liefert,
/// bleibt weg statt geraten. Nur unter Windows.
/// </summary>
public static class WindowsPosture
{
    // Gibt je ermitteltem Feld eine Zeile key=wert (lowercase) aus; eine fehlgeschlagene Abfrage lässt ihr Feld weg.
    private const string Script =
        "\n" +
        "$o=@{}\n" +
        "try{$fw=@(Get-NetFirewallProfile);$o.firewall=(@($fw|Where-Object{-not $_.Enabled}).Count -eq 0)}catch{}\n" +
        "try{$m=Get-MpComputerStatus -ErrorAction Stop;$o.antivirus=[bool]$m.RealTimeProtectionEnabled}catch{try{$p=@(Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntivirusProduct -ErrorAction Stop);$o.antivirus=(@($p|Where-Object{(($_.productState -shr 12) -band 0xF) -eq 1}).Count -gt 0)}catch{}}\n" +
        "try{$v=(New-Object -ComObject Shell.Application).NameSpace($env:SystemDrive).Self.ExtendedProperty('System.Volume.BitLockerProtection');if($v -ne $null){$o.diskEncryption=($v -eq 1 -or $v -eq 3 -or $v -eq 5)}}catch{}\n" +
        "try{$h=Get-HotFix|Where-Object{$_.InstalledOn}|Sort-Object InstalledOn -Descending|Select-Object -First 1;if($h){$age=[int]((Get-Date)-$h.InstalledOn).TotalDays;$o.patchAgeDays=$age;$o.osUpToDate=($age -le 45)}}catch{}\n" +
        "try{$o.secureBoot=[bool](Confirm-SecureBootUEFI)}catch{}\n" +
        "try{$t=Get-CimInstance -Namespace root/cimv2/security/microsoftTpm -ClassName Win32_Tpm -ErrorAction Stop;if($t){$o.tpm=[bool]$t.IsEnabled_InitialValue}}catch{}\n" +
        "foreach($k in $o.Keys){ $k + '=' + ([string]$o[$k]).ToLower() }";

    /// <summary>Parst Skript-Ausgabe `key=wert`; ungültige/fremde Zeilen werden ignoriert.</summary>
    public static Dictionary<string, string> ParseLines(IEnumerable<string> lines)
    {
        var r = new Dictionary<string, string>();
        foreach (var l in lines)
        {
            var m = Line.Match(l.Trim());
            if (m.Success) r[m.Groups[1].Value] = m.Groups[2].Value;
        }
        return r;
    }

    /// <summary>Sammelt die Windows-Posture-Felder; die Zahl offener Alarme wird optional mitgegeben.</summary>
    public static Dictionary<string, string> Collect(int? openAlerts = null)
    {
        var f = new Dictionary<string, string>();
        if (OperatingSystem.IsWindows())
        {
            foreach (var kv in ParseLines(SecManager.Core.Util.Ps.Lines(SecManager.Core.Util.Ps.Run(Script, 45).Out)))
                f[kv.Key] = kv.Value;
            f["screenLock"] = ScreenLock() ? "true" : "false";
            f["remoteDesktop"] = RemoteDesktop() ? "true" : "false";
        }
        if (openAlerts.HasValue) f["openAlerts"] = openAlerts.Value.ToString();
        return f;
    }

    /// <summary>Bildschirmsperre (HKLM Policies\System InactivityTimeoutSecs oder HKCU Control Panel\Desktop Saver). Best-Effort (Win-only).</summary>
    [SupportedOSPlatform("windows")]
    private static bool ScreenLock()
    {
        try
        {
            using var p = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
            if (p?.GetValue("InactivityTimeoutSecs") is int s && s > 0) return true;
            using var u = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
            return u?.GetValue("ScreenSaveActive")?.ToString() == "1" && u.GetValue("ScreenSaverIsSecure")?.ToString() == "1";
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { return false; }
    }

    /// <summary>Remotezugriff per Terminalserver akzeptiert Verbindungen (fDenyTSConnections == 0).</summary>
    [SupportedOSPlatform("windows")]
    private static bool RemoteDesktop()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server");
            return (k?.GetValue("fDenyTSConnections") as int?) == 0;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { return false; }
    }

    private static readonly Regex Line = new(@"^([A-Za-z][A-Za-z0-9]{0,39})=(true|false|\d{1,6})$", RegexOptions.Compiled);
}
