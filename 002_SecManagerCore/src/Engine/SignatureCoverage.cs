namespace SecManager.Core.Engine;

/// <summary>
/// Wieviele Signaturen einer Datenbank geladen wurden und wieviele aus welchen
/// Gründen übersprungen wurden.
/// </summary>
public sealed record SignatureCoverage(
    string Kind,
    int Loaded,
    int Skipped,
    IReadOnlyDictionary<string, int> Reasons);
