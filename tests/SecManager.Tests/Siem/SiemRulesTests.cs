/*
 * Pins down SiemForwarder's rules one at a time: which events are queued, how an outage is
 * buffered in a queue file and later drained, and that the queue outlives a forwarder and waits
 * for the licence. It also checks the JSON and Authorization header each HTTP mode sends, and the
 * failures that keep an event queued with a reason in LastError. Each test builds a forwarder on
 * its own EventLog and temp data folder, triggers it through EventLog.Write, and observes Sent,
 * Pending, LastError, the queue file and what Receiver or Loopback received.
 */
using System.Text.Json;
using SecManager.Core;
using SecManager.Core.Events;
using SecManager.Core.Siem;
using static SecManager.Tests.Siem.Forwarding;

namespace SecManager.Tests.Siem;

/// <summary>The forwarder's rules: what is queued, each transport's framing, the queue through an
/// outage and a restart, and the failures that keep an event queued.</summary>
public sealed class SiemRulesTests : IDisposable
{
    private readonly TempDir _t = new();
    private readonly EventLog _log;

    public SiemRulesTests() => _log = new EventLog(_t["events.jsonl"]);
    public void Dispose() => _t.Dispose();

    [Theory]
    [InlineData(false, true, "USB", EventLevel.Critical, "Info", 0)]      // switched off
    [InlineData(true, false, "USB", EventLevel.Critical, "Info", 0)]      // no premium licence
    [InlineData(true, true, "SIEM", EventLevel.Critical, "Info", 0)]      // the forwarder's own messages
    [InlineData(true, true, "USB", EventLevel.Warning, "Alert", 0)]       // below MinLevel
    [InlineData(true, true, "USB", EventLevel.Alert, "Warning", 1)]       // Alert ranks above Warning
    public void OnlyEnabledPaidForeignEventsFromMinLevelUp_AreQueued(bool enabled, bool premium, string source, EventLevel level, string minLevel, int queued)
    {
        // A closed port means nothing is ever delivered, so Pending counts exactly the events the
        // forwarder accepted.
        var settings = Settings("Syslog (TCP)", ClosedPort());
        settings.Siem.Enabled = enabled;
        settings.Siem.MinLevel = minLevel;
        using var siem = new SiemForwarder(settings, _log, _t["data"], () => premium, "2.0");
        siem.Start();
        _log.Write(level, source, "m");
        // Checked right after Write with no wait, so the test depends on the event being queued
        // before Write returns.
        Assert.Equal(queued, siem.Pending);
    }

    [Fact]
    public async Task Outage_QueuesInOrder_ReportsOnce_AndTheNextEventDrainsTheQueue()
    {
        // Not in a using block, because the receiver is disposed mid-test to cause the outage. Its
        // Got stays readable afterwards.
        var tcp = new Receiver("tcp");
        var port = tcp.Port;
        var settings = Settings("Syslog (TCP)", port, format: "CEF");
        using var siem = new SiemForwarder(settings, _log, _t["data"], () => true, "2.0");
        siem.Start();
        _log.Write(EventLevel.Warning, "Test", "1");
        await Until(() => tcp.Got.Count == 1);

        tcp.Dispose();
        _log.Write(EventLevel.Warning, "Test", "2");
        _log.Write(EventLevel.Critical, "Test", "3");
        _log.Write(EventLevel.Alert, "Test", "4");
        // Events 2 to 4 each fail against the closed port and stay queued in order.
        await Until(() => siem.Pending == 3 && siem.LastError != null);
        // The extra wait gives any repeated outage report time to appear before Single checks that
        // there is just one.
        await Task.Delay(200);
        var outage = Assert.Single(Own(_log));
        Assert.Equal((EventLevel.Warning, "SIEM-Server nicht erreichbar, Ereignisse werden gepuffert."), (outage.Level, outage.Message));
        // The queue file holds one line per pending event.
        Assert.Equal(3, File.ReadAllLines(_t["data/siem-queue.jsonl"]).Length);

        // Rebinds the same port, so the forwarder's unchanged settings reach the new listener.
        using var back = new Receiver("tcp", port);
        // This new event triggers the drain: queued events 2, 3 and 4 go first, then 5. Counting
        // event 1, Sent reaches 5.
        _log.Write(EventLevel.Warning, "Test", "5");
        await Until(() => back.Got.Count == 4 && siem.Sent == 5 && !File.Exists(_t["data/siem-queue.jsonl"]));
        // One connection per event, each carrying one CEF line ended by a newline.
        Assert.Equal(["|6|", "|6|", "|9|", "|8|", "|6|"], tcp.Got.Concat(back.Got).Select(l => l.Split('|')[6] is var sev ? $"|{sev}|" : ""));
        Assert.Equal(["msg=2\n", "msg=3\n", "msg=4\n", "msg=5\n"], back.Got.Select(l => l[l.LastIndexOf("msg=")..]));
        Assert.Equal(["SIEM-Server nicht erreichbar, Ereignisse werden gepuffert.", "SIEM-Server wieder erreichbar, gepufferte Ereignisse werden nachgesendet."],
                     Own(_log).Select(e => e.Message));
        Assert.Equal((0, null), (siem.Pending, siem.LastError));
    }

    [Fact]
    public async Task Queue_SurvivesARestart_AndIsSentOnlyWhileTheLicenceAllows()
    {
        // The webhook URL points at a closed port, so every send from the first forwarder fails
        // and its three events stay in the queue file.
        var settings = Settings("Webhook (JSON)", url: $"http://127.0.0.1:{ClosedPort()}/");
        var first = new SiemForwarder(settings, _log, _t["data"], () => true, "2.0");
        first.Start();
        foreach (var m in new[] { "a", "b", "c" }) _log.Write(EventLevel.Warning, "Test", m);
        await Until(() => first.LastError != null);
        // Stop without Dispose leaves the queue file on disk for the next forwarder to load.
        first.Stop();
        // A malformed line is appended to the queue, yet the second forwarder counts only the
        // three valid events.
        File.AppendAllText(_t["data/siem-queue.jsonl"], "{kaputt\n");

        var bodies = new List<string>();
        using var hook = new Loopback(c => { lock (bodies) bodies.Add(new StreamReader(c.Request.InputStream).ReadToEnd()); });
        settings.Siem.Url = hook.Url;
        bool premium = false;
        // The same settings object now points at a live webhook, but the licence delegate reads
        // false.
        using var second = new SiemForwarder(settings, _log, _t["data"], () => premium, "2.0");
        second.Start();
        await Task.Delay(300);
        // Without the licence, the loaded queue is held, neither sent nor dropped.
        Assert.Equal((0, 3), (second.Sent, second.Pending));

        premium = true;
        second.Stop();
        // Restarting with the licence drains the queue with no new event written, in the original
        // order a, b, c.
        second.Start();
        await Until(() => second.Sent == 3 && !File.Exists(_t["data/siem-queue.jsonl"]));
        Assert.Equal(["a", "b", "c"], bodies.Select(b => JsonDocument.Parse(b).RootElement.GetProperty("message").GetString()));
    }

    [Theory]
    [InlineData("Splunk HEC", "tok", "Splunk tok")]
    [InlineData("Webhook (JSON)", "tok", "Bearer tok")]
    [InlineData("Webhook (JSON)", "", null)]
    public async Task HttpModes_PostTheirJson_WithTheirAuthorization(string mode, string token, string? authorization)
    {
        var got = new List<(string? Auth, string Body)>();
        using var http = new Loopback(c => { lock (got) got.Add((c.Request.Headers["Authorization"], new StreamReader(c.Request.InputStream).ReadToEnd())); });
        // Both modes post to the same path, and the Loopback handler answers any path under its
        // prefix.
        var settings = Settings(mode, url: http.Url + "services/collector/event");
        settings.Siem.Token = token;
        using var siem = new SiemForwarder(settings, _log, _t["data"], () => true, "2.0");
        siem.Start();
        _log.Write(EventLevel.Alert, "USB", "Autorun gefunden", "E:\\autorun.inf");
        await Until(() => siem.Sent == 1);

        var (auth, body) = Assert.Single(got);
        // Splunk HEC sends the token as "Splunk tok" and the webhook as "Bearer tok". An empty
        // token sends no Authorization header at all.
        Assert.Equal(authorization, auth);
        var json = JsonDocument.Parse(body).RootElement;
        if (mode == "Splunk HEC")
        {
            Assert.Equal(("sec-manager", "_json"), (json.GetProperty("source").GetString(), json.GetProperty("sourcetype").GetString()));
            // Splunk HEC wraps the event fields in an envelope with a fixed source and sourcetype,
            // while the webhook posts the fields at the top level.
            json = json.GetProperty("event");
        }
        Assert.Equal(("Alert", "USB", "Autorun gefunden", "E:\\autorun.inf"), (json.GetProperty("level").GetString(),
            json.GetProperty("source").GetString(), json.GetProperty("message").GetString(), json.GetProperty("detail").GetString()));
    }

    [Theory]
    [InlineData("Syslog (TLS)", "tls", "certificate")]                    // a self-signed certificate is refused
    [InlineData("Syslog (TCP)", "nohost", "Kein SIEM-Host eingetragen.")]
    [InlineData("Syslog (RELP)", "", "Unbekannter Übertragungsweg.")]
    [InlineData("Webhook (JSON)", "ftp", "Ungültige URL")]
    [InlineData("Splunk HEC", "http503", "503")]
    public async Task FailedSends_KeepTheEventQueued_WithTheReason(string mode, string server, string reason)
    {
        // Only the tls and http503 cases start a listener; the other cases have nothing listening.
        using var tls = server == "tls" ? new Receiver("tls") : null;
        using var http = server == "http503" ? new Loopback(c => c.Response.StatusCode = 503) : null;
        // Syslog modes use the TLS receiver's port or 9. HTTP modes use the ftp URL, the 503
        // listener's URL or an empty URL.
        var settings = Settings(mode, tls?.Port ?? 9, url: server == "ftp" ? "ftp://127.0.0.1/siem" : http?.Url ?? "");
        // A host of only whitespace is treated as no host.
        if (server == "nohost") settings.Siem.Host = " ";
        using var siem = new SiemForwarder(settings, _log, _t["data"], () => true, "2.0");
        siem.Start();
        _log.Write(EventLevel.Critical, "Test", "bleibt");
        await Until(() => siem.LastError != null);

        Assert.Contains(reason, siem.LastError);
        Assert.Equal((0, 1), (siem.Sent, siem.Pending));
        // The TLS handshake fails before any data is read, so the receiver records nothing
        // containing the message.
        Assert.DoesNotContain(tls?.Got ?? [], g => g.Contains("bleibt"));
    }
}
