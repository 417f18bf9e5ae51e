namespace SecManager.Core.Detection;

/// <summary>
/// Einstellungen des Verdachts-Bereichs.
/// </summary>
public sealed class DetectionSettings
{
    /// <summary>Abgeschaltet: keine Prüfung, kein Eintrag, keine Meldung.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Empfindlichkeit der Prüfung.</summary>
    public string Sensitivity { get; set; } = "normal";

    /// <summary>Windows-Sicherheitslog mitlesen.</summary>
    public bool ReadWindowsLogs { get; set; } = true;

    /// <summary>Autostart und geplante Aufgaben beobachten.</summary>
    public bool CheckPersistence { get; set; } = true;

    /// <summary>Was Defender schon gefunden/behandelt hat, als fertige
    /// Evidenz nehmen.</summary>
    public bool DefenderFirst { get; set; } = true;

    /// <summary>Prüfintervall in Minuten (Hintergrundlauf).</summary>
    public int IntervalMinutes { get; set; } = 5;
}
