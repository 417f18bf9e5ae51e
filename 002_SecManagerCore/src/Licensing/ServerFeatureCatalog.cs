namespace SecManager.Core.Licensing;

/// <summary>Vom Hersteller für NEMESIS Guard freigebbare Funktionen.</summary>
public sealed record ServerFeatureInfo(string Id, string Title, string Text);

/// <summary>Katalog der am Server vergebbaren Funktionen.</summary>
public static class ServerFeatureCatalog
{
    /// <summary>Alle vergebbaren Funktionen.</summary>
    public static readonly IReadOnlyList<ServerFeatureInfo> All = new[]
    {
        new ServerFeatureInfo("backup", "Sicherung und Rollback",
            "Versionierte Sicherung, Sofort-Sicherung bei Alarm, Wiederherstellung und Rollback"),
        new ServerFeatureInfo("response", "Reaktionsstufen",
            "Adresse sperren, Prozesse anhalten oder beenden, Server isolieren"),
        new ServerFeatureInfo("evidence", "Beweispaket für Forscher",
            "Verschlüsselte Stichproben, Lösegeld-Notizen und Manifest als ZIP"),
        new ServerFeatureInfo("siem", "SIEM-Weiterleitung",
            "Ereignisse an Syslog, Splunk HEC oder Webhook senden"),
        new ServerFeatureInfo("notify", "Benachrichtigung",
            "Warnungen per E-Mail oder Webhook melden"),
        new ServerFeatureInfo("profile", "Profile",
            "Einstellungen exportieren und auf anderen Servern übernehmen"),
        new ServerFeatureInfo("ai", "KI-Assistent (Alpha)",
            "Einordnung von Auffälligkeiten durch eine KI, Maßnahmen nur nach Freigabe"),
        new ServerFeatureInfo("users", "Mehrere Benutzer und eigene Rollen",
            "Weitere Webbenutzer, eigene Rollen und feine Zugriffsrechte"),
        new ServerFeatureInfo("accounts", "SSH-Konten, Schlüssel und sudo",
            "Konten anlegen, sperren, löschen; Schlüssel und sudo-Rechte verwalten"),
        new ServerFeatureInfo("console", "Webkonsole",
            "Terminal im Browser auf dem Server"),
        new ServerFeatureInfo("devices", "Geräte und Konditionalzugriff",
            "Geräte (Windows, Linux, Android …) anbinden, Compliance-Richtlinien prüfen, Zugriff nur für gesunde Geräte"),
        new ServerFeatureInfo("secureconnect", "SecureConnect",
            "Zugang zum Portal per RDP-Kiosk, Portal von außen auf einen minimalen Admin-Zugang beschränken"),
        new ServerFeatureInfo("vpn", "VPN-Exit",
            "WireGuard-Zugang auf diesem Server, nur für gesunde Geräte (Konditionalzugriff)"),
        new ServerFeatureInfo("master", "Masterserver",
            "Einstellungen, Benutzer und Lizenz an Slaveserver verteilen"),
        new ServerFeatureInfo("gate", "NEMESIS Gate",
            "Firewall und Gateway: Netze, Routing, Netzsensor, Gate-Wächter mit Isolation"),
    };

    /// <summary>Kennt der Katalog diese Funktion?</summary>
    public static bool Known(string id) => All.Any(f => f.Id == id);
}
