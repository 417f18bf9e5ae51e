using SecManager.Core.Events;
using SecManager.Core.Integrity;

namespace SecManager.Tests.Monitoring;

/// <summary>A collector whose items the test sets.</summary>
internal sealed class ListCollector(List<IntegrityItem> items) : ICollector
{
    public string Category => "Test";
    public CollectorResult Collect(CancellationToken ct) => new([.. items], []);
}

internal static class Wait
{
    /// <summary>The first event that matches, as soon as the log holds it (at most 20 s).</summary>
    public static async Task<SecurityEvent> For(EventLog log, Func<SecurityEvent, bool> match)
    {
        for (int i = 0; i < 200; i++)
        {
            if (log.Recent(500).FirstOrDefault(match) is { } e) return e;
            await Task.Delay(100);
        }
        throw new TimeoutException("no such event: " + string.Join(" | ", log.Recent(500).Select(e => e.Message)));
    }
}
