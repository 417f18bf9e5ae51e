namespace SecManager.Core.Security;

/// <summary>Eine Zeile der Statusübersicht für Havarie-Personal. Bewusst klein: Bereich, Ampel, Zusammenfassung.</summary>
public sealed record StatusItem(string Area, Health Health, string Summary, string? NextStep = null);

/// <summary>
/// Ampel einer Statuszeile. Der Kern schreibt Ok/Warning/Problem/Unknown; die Oberfläche liest
/// dieselben Werte als Good/Warning/Alert/Neutral.
/// </summary>
public enum Health
{
    Ok,
    Warning,
    Problem,
    Unknown,
    Good = Ok,
    Alert = Problem,
    Neutral = Unknown,
}
