using SecManager.Core.Privacy;

namespace SecManager.Core.Presentation;

/// <summary>
/// Ergebnis des Starts eines Anzeigeprofils: welche Programme liefen, welche nicht und welche
/// Hinweise die Dateien lieferten.
/// </summary>
/// <remarks>Eine leere Liste von <see cref="SensitiveFindings"/> ist kein Freibrief; siehe
/// <see cref="PrivacyScanner"/>.</remarks>
public sealed record StartReport(
    IReadOnlyList<string> Started,
    IReadOnlyList<string> Failed,
    IReadOnlyList<Finding> SensitiveFindings,
    bool DesktopMinimized);
