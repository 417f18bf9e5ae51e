/*
 * Records for an attack-path report: dated, phase-tagged steps plus open traces and findings;
 * Empty ignores the recommendation text.
 */
using System;
using System.Collections.Generic;

namespace SecManager.Core.Detection;

public sealed record VectorStep(DateTime? Time, Stage Phase, string Text);

public sealed record VectorReport(
    IReadOnlyList<VectorStep> Steps,
    IReadOnlyList<string> OpenTraces,
    IReadOnlyList<string> Findings,
    string Recommendation)
{
    public bool Empty => Steps.Count == 0 && OpenTraces.Count == 0 && Findings.Count == 0;
}
