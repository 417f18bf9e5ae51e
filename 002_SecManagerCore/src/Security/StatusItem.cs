namespace SecManager.Core.Security;

/// <summary>Eine Zeile der Statusübersicht für Havarie-Personal (§16). Bewusst klein: Bereich, Ampel, Zusammenfassung.</summary>
public sealed record StatusItem(string Area, Health Health, string Summary, string? NextStep = null);
