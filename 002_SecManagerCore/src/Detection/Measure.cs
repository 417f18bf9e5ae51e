namespace SecManager.Core.Detection;

/// <summary>Art einer Gegenmaßnahme; Advice und OpenPage führt die Oberfläche aus, nicht Apply.</summary>
public enum MeasureKind { Advice, ScanFile, Quarantine, Terminate, Undo, DefenderFileScan, DefenderQuickScan, OpenDefender, OpenPage }

/// <summary>
/// Eine vorgeschlagene Maßnahme.
/// </summary>
public sealed record Measure(
    MeasureKind Kind,
    string Label,                 // Schaltflächentext
    string Explanation,           // Erklärt es vorher, nicht nachher
    string? Target = null,        // Prozess-Id / Dateipfad / Autostartname
    bool Executable = true);      // false = Hinweis ohne Knopf
