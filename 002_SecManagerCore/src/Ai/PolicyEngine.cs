/*
 * Decide turns each proposed action of a finding into exactly one ActionDecision, carrying a
 * decision, a reason and the action's Risk. The level comes from AiPolicy.EffectiveLevel for the
 * settings and role. Score is the severity weight times the confidence, rounded to two places. The
 * checks run in a fixed order, and the first one that applies decides; an action that passes all
 * of them is decided by the level alone.
 */
namespace SecManager.Core.Ai;

/// <summary>
/// Übersetzt eine KI-Empfehlung und die Nutzerstufe in Entscheidungen. Die KI entscheidet nicht selbst:
/// jede Maßnahme durchläuft hier Richtlinien und Bestätigung. Im Zweifel wird eingeschränkt.
/// </summary>
public static class PolicyEngine
{
    /// <summary>Risiko einer Maßnahmenart (höher = einschneidender).</summary>
    public static int Risk(ActionType t) => t switch
    {
        ActionType.Notify => 0,
        ActionType.ScanFile => 1,
        ActionType.QuarantineFile => 2,
        ActionType.TerminateProcess => 3,
        ActionType.BlockUsb => 3,
        ActionType.BlockAddress => 3,
        ActionType.IsolateNetwork => 4,
        _ => 4
    };

    /// <summary>Mindestwert für Schwere × Konfidenz, ab dem eine Maßnahme erwogen wird.</summary>
    private static double MinScore(int risk) => risk switch { <= 1 => 0.0, 2 => 1.5, 3 => 2.5, _ => 3.5 };

    /// <summary>Schwere-Gewichtung.</summary>
    private static readonly int[] SeverityWeight = { 0, 1, 2, 3, 4 };

    /// <summary>Befund-Score = Schwere × Konfidenz.</summary>
    public static double Score(Finding f) => Math.Round(SeverityWeight[(int)f.Severity] * f.Confidence, 2);

    /// <summary>Bewertet alle vorgeschlagenen Maßnahmen eines Befunds.</summary>
    public static List<ActionDecision> Decide(Finding f, AiSettings a, PolicyContext c)
    {
        var level = AiPolicy.EffectiveLevel(a, c.Role);
        var score = Score(f);
        // Repeated evidence ids count once, so one id listed twice does not meet the two-evidence
        // rule below.
        var distinctEvidence = f.EvidenceIds.Distinct().Count();
        var results = new List<ActionDecision>();

        foreach (var act in f.Actions)
        {
            int risk = Risk(act.Type);
            // The local helper binds the current action and its risk, so each decision records the
            // risk it was judged by.
            ActionDecision D(Decision d, string why) => new(act, d, why, risk);

            // Notify is handled before the level check, so a hint is shown even at level 0.
            if (act.Type == ActionType.Notify) { results.Add(D(Decision.ShowOnly, "Hinweis anzeigen")); continue; }
            if (level == 0) { results.Add(D(Decision.Deny, "Stufe 0: nur beobachten")); continue; }
            if (f.Confidence < a.MinConfidence) { results.Add(D(Decision.ShowOnly, $"Konfidenz {f.Confidence:0.##} unter Mindestwert {a.MinConfidence:0.##}")); continue; }
            // A finding whose severity has enum value 3 and confidence 0.9 scores 2.7. That clears
            // the 2.5 needed at risk 3 but not the 3.5 needed at risk 4.
            if (score < MinScore(risk)) { results.Add(D(Decision.ShowOnly, $"Schwere×Konfidenz {score:0.##} zu gering für diese Maßnahme")); continue; }
            // Reaching the 15-minute limit denies the action outright instead of only showing it.
            if (c.ActionsInLast15Min >= a.MaxActionsPer15Min) { results.Add(D(Decision.Deny, "Maßnahmen-Limit je 15 Minuten erreicht")); continue; }
            // Risk 3 and above covers process termination, USB blocking, address blocking, network
            // isolation and any unlisted type.
            if (risk >= 3 && (distinctEvidence < 2 || c.ConsistentRuns < 2))
            { results.Add(D(Decision.ShowOnly, "Eingreifende Maßnahme braucht mindestens 2 Belege und 2 übereinstimmende Analysen")); continue; }
            if (act.Type == ActionType.IsolateNetwork && f.Severity != FindingSeverity.Critical)
            { results.Add(D(Decision.ShowOnly, "Netzwerk-Isolierung nur bei kritischem Befund")); continue; }
            if (act.Type == ActionType.TerminateProcess && !AiPolicy.ProcessTerminationAutomatic(a))
            { results.Add(D(Decision.ShowOnly, "Prozesse beenden ist auf „Warnen und Entscheiden“ gestellt")); continue; }
            // On a critical system, anything from quarantine upward is shown only.
            if (c.CriticalSystem && risk >= 2) { results.Add(D(Decision.ShowOnly, "Kritisches System: nur Anzeige")); continue; }

            // Level 1 only shows, level 2 asks the user, and any other value needs approval by an
            // authorised person.
            results.Add(level switch
            {
                1 => D(Decision.ShowOnly, "Stufe 1: nur Vorschlag"),
                2 => D(Decision.UserConfirm, $"Stufe 2: Bestätigung nötig (Score {score:0.##})"),
                _ => D(Decision.ApprovalRequired, $"Stufe 3: Genehmigung einer autorisierten Person nötig (Score {score:0.##})"),
            });
        }

        return results;
    }
}
