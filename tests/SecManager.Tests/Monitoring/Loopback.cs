using System.Net;
using System.Net.Sockets;
using SecManager.Core.Events;
using SecManager.Core.Integrity;

namespace SecManager.Tests.Monitoring;

/// <summary>An HTTP listener on 127.0.0.1 that hands each request to the test.</summary>
internal sealed class Loopback : IDisposable
{
    private readonly HttpListener _l = new();
    public string Url { get; }

    public Loopback(Action<HttpListenerContext> handle)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _l.Prefixes.Add(Url);
        _l.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await _l.GetContextAsync(); } catch (Exception) { return; }
                handle(c);
                c.Response.Close();
            }
        });
    }

    public void Dispose() => _l.Close();
}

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
