using SecManager.Core.Events;

namespace SecManager.Core.Ai;

/// <summary>Ein bereinigtes Ereignis für die KI.</summary>
public sealed record AiEvent(string Id, string TimeUtc, string Level, string Source, string Message, string Detail);

/// <summary>
/// Bereitet Ereignisse für die KI auf: Zeit in UTC, Quelle, Meldung und Details
/// pseudonymisiert und gekürzt.
/// </summary>
public static class AiNormalizer
{
    public const int MaxBatch = 200;

    /// <summary>
    /// Each field is capped separately and may end with an ellipsis one character past its limit.
    /// </summary>
    public static AiEvent Normalize(SecurityEvent e, Pseudonymizer p) => new(
        e.EventId,
        e.Time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
        e.Level.ToString(),
        p.Scrub(e.Source, 60),
        p.Scrub(e.Message, 400),
        p.Scrub(e.Detail, 600));

    /// <summary>
    /// Keeps the last 200 in enumeration order; earlier events are dropped.
    /// </summary>
    public static List<AiEvent> NormalizeBatch(IEnumerable<SecurityEvent> events, Pseudonymizer p)
        => events.TakeLast(MaxBatch).Select(e => Normalize(e, p)).ToList();
}
