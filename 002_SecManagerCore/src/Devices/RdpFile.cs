using System.Text;
using System.Text.RegularExpressions;

namespace SecManager.Core.Devices;

/// <summary>
/// Baut den Inhalt der <c>.rdp</c>-Datei für eine registrierte Windows-Maschine.
/// Kein Passwort — die Anmeldedaten fragt der RDP-Client ab. Umleitungen von Zwischenablage, Laufwerken
/// und Geräten sind abgeschaltet.
/// </summary>
public static class RdpFile
{
    private static readonly Regex HostRx = new(@"^(([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*|\d{1,3}(\.\d{1,3}){3})(:\d{1,5})?\z", RegexOptions.Compiled);
    private static readonly Regex UserRx = new(@"^[A-Za-z0-9_][A-Za-z0-9._-]{0,63}\z", RegexOptions.Compiled);

    /// <summary>Erzeugt den <c>.rdp</c>-Inhalt für <paramref name="host"/> (Servername oder IPv4, optional mit :Port) und optionalem <paramref name="user"/> (Serverkonto, NICHT das SecManager-Admin-Konto).</summary>
    public static (string? content, string? error) Build(string host, string? user, bool fullScreen = true)
    {
        host = (host ?? "").Trim();
        user = (user ?? "").Trim();
        if (!HostRx.IsMatch(host)) return (null, "Bitte Servername oder IPv4-Adresse angeben (optional mit :Port).");
        if (host.Contains(':') && (!int.TryParse(host[(host.LastIndexOf(':') + 1)..], out var port) || port is < 1 or > 65535)) return (null, "Ungültiger Port.");
        if (user.Length > 0 && !UserRx.IsMatch(user)) return (null, "Ungültiger Benutzername für das Serverkonto.");

        var sb = new StringBuilder();
        void L(string s) => sb.Append(s).Append("\r\n");
        L("full address:s:" + host);
        if (user.Length > 0) L("username:s:" + user);
        // Kein gespeichertes Serverpasswort; der Mstsc-Dialog fragt ab.
        L("prompt for credentials:i:1");
        L("authentication level:i:2");
        L("");
        L("negotiate security layer:i:1");
        L("redirectclipboard:i:0");
        L("redirectdrives:i:0");
        L("redirectprinters:i:0");
        L("redirectcomports:i:0");
        L("redirectsmartcards:i:0");
        L("redirectposdevices:i:0");
        L("redirectwebauthn:i:0");
        L("drivestoredirect:s:");
        L("devicestoredirect:s:");
        L("audiomode:i:2");
        L("audiocapturemode:i:0");
        L("camerastoredirect:s:");
        L("usbdevicestoredirect:s:");
        L($"screen mode id:i:{(fullScreen ? 2 : 1)}");
        L("smart sizing:i:1");
        L("dynamic resolution:i:1");
        L("use multimon:i:0");
        L("autoreconnection enabled:i:1");
        L("compression:i:1");
        return (sb.ToString(), null);
    }
}
