namespace SecManager.Core.Engine;

/// <summary><see cref="ScanEngine.Scan"/> records every path it cannot read/open in <paramref name="Skipped"/>
/// rather than dropping it silently. A permission-denied/locked/vanished file must never be
/// reported as equivalent to "verified clean" — <c>Complete == false</c> means the scan scope
/// was not fully examined.</summary>
public sealed record ScanReport(IReadOnlyList<FileVerdict> Findings, int FilesScanned, IReadOnlyList<string> Skipped, int HashSignatures)
{
    /// <summary>
    /// Any skipped path makes the report incomplete, even when there are no findings.
    /// </summary>
    public bool Complete => Skipped.Count == 0;

    /// <summary>Malicious/Suspicious counts for a report, kept apart so the heuristic
    /// <c>Suspicious</c> tier does not dominate the headline number.</summary>
    public int MaliciousCount => Findings.Count(f => f.Verdict == Verdict.Malicious);
    public int SuspiciousCount => Findings.Count(f => f.Verdict == Verdict.Suspicious);
}
