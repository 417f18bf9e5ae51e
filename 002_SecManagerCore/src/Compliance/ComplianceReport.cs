namespace SecManager.Core.Compliance;

/// <summary>One check of the catalog; Weight counts toward the score.</summary>
public sealed record CheckDef(string Id, string Title, string Category, int Weight, string Remedy);

/// <summary>The member names are also the CSS classes of the HTML report.</summary>
public enum CheckStatus { Pass, Fail, Unknown, Skipped }

public sealed record CheckResult(CheckDef Def, CheckStatus Status, string Detail);

/// <summary>One point in time of the compliance catalog — score based on the weight.</summary>
public sealed record ComplianceReport(
    DateTime Time, string PolicyName, IReadOnlyList<CheckResult> Results)
{
    /// <summary>
    /// Unknown results count toward neither Known nor the score.
    /// </summary>
    public int Known => Results.Count(r => r.Status is CheckStatus.Pass or CheckStatus.Fail);
    public int Failed => Results.Count(r => r.Status == CheckStatus.Fail);
    public int UnknownCount => Results.Count(r => r.Status == CheckStatus.Unknown);

    /// <summary>0–100: weighted share of passes among the known results.</summary>
    public int Score
    {
        get
        {
            var known = Results.Where(r => r.Status is CheckStatus.Pass or CheckStatus.Fail).ToList();
            int max = known.Sum(r => r.Def.Weight);
            // Example: passes weighing 3 and fails weighing 1 give 75. With no known results the
            // score is 0, not a division by zero.
            return max == 0 ? 0 : (int)Math.Round(100.0 * known.Where(r => r.Status == CheckStatus.Pass).Sum(r => r.Def.Weight) / max);
        }
    }
}
