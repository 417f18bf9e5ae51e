/*
 * Exercises SiemForwarder, HeartbeatService and BusinessMonitors together against a real EventLog
 * in a per-test temp folder, with Receiver and Loopback standing in for the SIEM. Events enter
 * only through EventLog.Write, and the tests poll the forwarder's Sent, Pending and LastError
 * alongside what the listener received. The licence is a captured bool read through a delegate, so
 * flipping it and calling Restart changes what runs.
 */
using SecManager.Core;
using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Monitoring;
using SecManager.Core.Siem;
using static SecManager.Tests.Siem.Forwarding;

namespace SecManager.Tests.Siem;

/// <summary>The jobs as the program joins them: events from the log forwarded to the SIEM, the test
/// message, and the business monitors started and stopped by the licence.</summary>
public sealed class SiemJobTests : IDisposable
{
    private readonly TempDir _t = new();
    private readonly EventLog _log;

    /// <summary>
    /// Each test gets its own log file under its own TempDir, which Dispose removes.
    /// </summary>
    public SiemJobTests() => _log = new EventLog(_t["events.jsonl"]);
    public void Dispose() => _t.Dispose();

    [Fact]
    public async Task EventsWrittenToTheLog_ArriveAtTheListener_InOrder_FromMinLevelUp()
    {
        using var udp = new Receiver("udp");
        using var siem = new SiemForwarder(Settings("Syslog (UDP)", udp.Port), _log, _t["data"], () => true, "2.0");
        siem.Start();

        // Info is below the Warning MinLevel the settings start with, so only the next three
        // events reach the listener.
        _log.Write(EventLevel.Info, "Monitor", "unter MinLevel");
        _log.Write(EventLevel.Warning, "Integrität", "Änderung erkannt", "sshd_config");
        _log.Write(EventLevel.Alert, "USB", "Autorun gefunden");
        _log.Write(EventLevel.Critical, "Downloads", "Schadsoftware erkannt");
        // Waiting on both counts keeps the later asserts from racing either the datagrams or the
        // forwarder's Sent counter.
        await Until(() => udp.Got.Count == 3 && siem.Sent == 3);

        var got = udp.Got;
        Assert.Equal(3, got.Count);
        Assert.StartsWith("<36>1 ", got[0]);
        // The MSGID is the source upper-cased with its non-ASCII letter dropped. The structured
        // data carries source, level and the version passed to the constructor, and the detail
        // follows the message after a pipe.
        Assert.EndsWith(" SECManager - INTEGRITT [sec@32473 source=\"Integrität\" level=\"Warning\" version=\"2.0\"] Änderung erkannt | sshd_config", got[0]);
        // The leading priority falls as the level rises: 36 for Warning, 35 for Alert, 34 for
        // Critical.
        Assert.StartsWith("<35>1 ", got[1]);
        Assert.Contains("Autorun gefunden", got[1]);
        Assert.StartsWith("<34>1 ", got[2]);
        Assert.Contains("Schadsoftware erkannt", got[2]);
        Assert.Equal((0, null), (siem.Pending, siem.LastError));
        Assert.NotNull(siem.LastSuccess);
        // The queue file is gone once nothing is pending.
        Assert.False(File.Exists(_t["data/siem-queue.jsonl"]));
    }

    [Fact]
    public async Task SendTest_ReportsWhetherTheTargetIsReached_AndQueuesNothing()
    {
        var bodies = new List<string>();
        using (var hook = new Loopback(c => { lock (bodies) bodies.Add(new StreamReader(c.Request.InputStream).ReadToEnd()); }))
        {
            using var siem = new SiemForwarder(Settings("Webhook (JSON)", url: hook.Url + "siem"), _log, _t["data"], () => true, "2.0");
            // The test message goes straight to the target and its outcome is returned directly.
            Assert.Equal((true, "Testmeldung gesendet."), await siem.SendTestAsync());
            Assert.Contains("\"message\":\"Testmeldung vom NEMESIS Shield\"", Assert.Single(bodies));
        }
        // The using block above has already closed the webhook; this second forwarder targets a
        // TCP port with no listener.
        using var down = new SiemForwarder(Settings("Syslog (TCP)", ClosedPort()), _log, _t["data"], () => true, "2.0");
        var (ok, message) = await down.SendTestAsync();
        Assert.False(ok);
        Assert.Contains("refused", message);
        // A failed test send neither counts as sent nor leaves an event queued.
        Assert.Equal((0, 0), (down.Sent, down.Pending));
    }

    [Fact]
    public async Task BusinessMonitors_RunWithTheLicence_AndAllStopWithoutIt()
    {
        using var tcp = new Receiver("tcp");
        var settings = Settings("Syslog (TCP)", tcp.Port, format: "CEF");
        // MinLevel is lowered to Info so that events below Warning are forwarded too.
        settings.Siem.MinLevel = "Info";
        settings.UsbWatchEnabled = false;
        // USB watching is off and one real, empty temp folder is watched, giving the ransomware
        // watch something to start on.
        settings.WatchFolders = [Directory.CreateDirectory(_t["Dokumente"]).FullName];
        bool premium = true;
        var siem = new SiemForwarder(settings, _log, _t["data"], () => premium, "2.0");
        var heartbeat = new HeartbeatService(settings, _log, () => new { host = "pc1" }, () => premium);
        using var business = new BusinessMonitors(settings, new ScanEngine(), _log, siem, heartbeat, () => premium);

        business.Restart();
        // The ransomware watch reports its start in the log, and the forwarder, started first, passes it on.
        await Until(() => tcp.Got.Any(l => l.Contains("Ransomware-Erkennung aktiv für")));
        _log.Write(EventLevel.Warning, "USB", "Laufwerk angeschlossen");
        // Two sends, in order on the listener: the start report and this warning.
        await Until(() => business.Siem!.Sent == 2 && tcp.Got.Count == 2);
        Assert.Contains("|SEC-USB|Laufwerk angeschlossen|6|", tcp.Got[1]);

        premium = false;
        // With the licence gone, Restart stops the forwarder's work. The Critical event below is
        // neither sent nor queued, so the counts stay at 2 with nothing pending.
        business.Restart();
        _log.Write(EventLevel.Critical, "USB", "nicht mehr weitergeleitet");
        // A fixed wait, since a negative outcome has no condition to poll for.
        await Task.Delay(300);
        Assert.Equal((2, 0, 2), (business.Siem!.Sent, business.Siem.Pending, tcp.Got.Count));
    }

    [Fact]
    public void BusinessMonitors_WithoutSiemOrHeartbeat_StartTheWatchesAndStop()
    {
        var settings = new AppSettings { UsbWatchEnabled = false, WatchFolders = [Directory.CreateDirectory(_t["Dokumente"]).FullName] };
        // A null forwarder and heartbeat are accepted. The watches still start, and their start
        // report is the newest log entry.
        var business = new BusinessMonitors(settings, new ScanEngine(), _log, null, null, () => true);
        business.Restart();
        Assert.StartsWith("Ransomware-Erkennung aktiv für", _log.Recent()[0].Message);
        business.Dispose();
    }
}
