namespace SecManager.Core.Response;

/// <summary>Eskalationsstufe einer Reaktion.</summary>
public enum ResponseStage { Network }

/// <summary>
/// Beschreibt eine Eskalationsstufe für die Oberfläche: welche Stufe gerade zu wählen ist,
/// was ihre Wirkung ist – und wie sie sich wieder rückgängig machen lässt.
/// </summary>
public sealed record StageInfo(
    ResponseStage Stage,
    string Title,
    string What,
    string Consequence,
    bool Reversible,
    bool NeedsAdmin,
    string? Undo)
{
}
