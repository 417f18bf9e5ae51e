namespace SecManager.Core.Detection;

/// <summary>Schwere einer Warnung, aufsteigend; die Schwellen setzt <see cref="AttackDetector.Thresholds"/>.</summary>
public enum AlertSeverity { Notice, Suspicious, Critical, Intrusion }

/// <summary>Bearbeitungsstand einer Warnung; New ist der Anfang.</summary>
public enum AlertStatus { New, Acknowledged, Handled, Dismissed, Resolved }

/// <summary>
/// Ein Verdachtsfall – immer mit handfesten Gründen.
/// Reine Datenklasse.
/// </summary>
public sealed class DetectionAlert
{
    /// <summary>
    /// Empty until set. Nothing here checks that it is unique.
    /// </summary>
    public string Id { get; set; } = "";                       // Befund
    public DateTime FirstTime { get; set; }                    // Beginn der Beobachtung
    public DateTime LastTime { get; set; }                     // Ende der Beobachtung
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public AlertSeverity Severity { get; set; }
    public double Score { get; set; }
    public List<string> Reasons { get; set; } = [];
    public List<string> EvidenceIds { get; set; } = [];        // maschinenlesbar

    /// <summary>Die Evidenz in Menschensprache.</summary>
    public List<string> EvidenceTexts { get; set; } = [];
    /// <summary>
    /// -1 means never notified. The cast keeps the value in the enum type without a named member.
    /// </summary>
    public AlertSeverity NotifiedSeverity { get; set; } = (AlertSeverity)(-1); // zuletzt gemeldete Stufe (−1 = noch nie)
    public AlertStatus Status { get; set; }

    /// <summary>Dem Alarm zugeordnete Quarantäne-Tokens.</summary>
    public List<string> QuarantineTokens { get; set; } = [];

    public List<string> Actions { get; set; } = [];            // lokalisierte Maßnahmentexte
}
