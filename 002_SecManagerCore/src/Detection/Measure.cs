namespace SecManager.Core.Detection;

/// <summary>
/// Eine vorgeschlagene Maßnahme.
/// </summary>
public sealed record Measure(
    MeasureKind Kind,
    string Label,                 // Schaltflächentext
    string Explanation,           // Erklärt es vorher, nicht nachher
    string? Target = null,        // Prozess-Id / Dateipfad / Autostartname
    bool Executable = true);      // false = Hinweis ohne Knopf
