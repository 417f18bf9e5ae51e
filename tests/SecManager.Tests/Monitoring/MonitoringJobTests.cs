/*
 * Runs each background job against real folders and local HTTP servers, and reads the outcome back
 * from a JSON-lines event log in a temporary folder. The monitor scans a downloads folder,
 * compares integrity items from a list the test edits, and loads signature databases from a local
 * mirror. The ransomware detector and the USB watcher report through the same log, the heartbeat
 * posts its state to a loopback server, and notifications are derived from log entries and kept in
 * a file. _log.Recent() lists the newest entry first, which the index-0 assertions rely on.
 */
using System.Net;
using System.Text;
using SecManager.Core;
using SecManager.Core.Antivirus;
using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Integrity;
using SecManager.Core.Monitoring;
using SecManager.Core.Notifications;
using SecManager.Tests.Seccav;

namespace SecManager.Tests.Monitoring;

/// <summary>Each job as a program joins it: monitor, ransomware and USB watch, heartbeat, notifications.</summary>
[Collection("Console")]
public sealed class MonitoringJobTests : IDisposable
{
    private readonly TempDir _t = new();
    private readonly EventLog _log;

    public MonitoringJobTests() => _log = new EventLog(_t["events.jsonl"]);
    public void Dispose() => _t.Dispose();

    [Fact]
    public async Task Monitor_ScansDownloads_ChecksIntegrity_UpdatesSignaturesFromTheMirror()
    {
        var served = _t["mirror"];
        // WriteDatabases fills the served folder, and Mirror serves it over HTTP while recording
        // each request path.
        SeccavCliTests.WriteDatabases(served);
        using var mirror = new Mirror(served);
        // The default signature folder lies under the user's config folder.
        var oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(_t["config"]).FullName);
        try
        {
            var downloads = Directory.CreateDirectory(_t["Downloads"]).FullName;
            var settings = AppSettings.Load(_t["settings.json"]);
            // Monitoring and download scanning are both on; premium is granted by the delegate
            // that returns true.
            settings.MonitorEnabled = settings.DownloadScanEnabled = true;
            settings.DownloadFolder = downloads;
            settings.MirrorUrl = mirror.Url;
            var items = new List<IntegrityItem> { new("Dienste", "ssh.service", "aktiv", Severity.Low) };
            // The integrity service keeps its data under data and collects from items, which the
            // test extends between runs.
            var engine = new ScanEngine();
            // The version lookup answers nothing, as without DNS: the update loads from the mirror anyway.
            using var monitor = new MonitorService(settings, engine, new IntegrityService(_t["data"], [new ListCollector(items)]), _log, () => true)
            { VersionLookup = _ => Task.FromResult<ClamVersions?>(null) };

            // Start must set Running; the file written next is then expected to be reported as
            // Critical within Wait.For's 20 seconds.
            monitor.Start();
            Assert.True(monitor.Running);
            File.WriteAllText(Path.Combine(downloads, "eicar.com"), SeccavCliTests.Eicar);
            Assert.Equal(EventLevel.Critical, (await Wait.For(_log, e => e.Message == "Schadsoftware erkannt: eicar.com")).Level);
            // A download under its temporary name is scanned once it has its final name.
            var part = Path.Combine(downloads, "setup.exe.part");
            // The file is written under .part and then renamed, and the report must come under
            // setup.exe with no event naming .part.
            File.WriteAllText(part, SeccavCliTests.Eicar);
            File.Move(part, Path.Combine(downloads, "setup.exe"));
            await Wait.For(_log, e => e.Message == "Schadsoftware erkannt: setup.exe");
            Assert.DoesNotContain(_log.Recent(), e => e.Message.Contains(".part"));

            // The first run only records a baseline (FirstRun); after a High item is added, the
            // next run logs it as new at Critical.
            Assert.True((await monitor.RunIntegrityAsync())!.FirstRun);
            items.Add(new("Dienste", "backdoor.service", "aktiv", Severity.High));
            await monitor.RunIntegrityAsync();
            Assert.Equal(EventLevel.Critical, _log.Recent().First(e => e.Message == "Neu: Dienste – backdoor.service").Level);
            Assert.NotNull(monitor.LastIntegrityRun);

            // The update is expected to fetch main.cvd from the mirror even though the version
            // lookup returned null.
            Assert.True(await monitor.UpdateSignaturesAsync());
            Assert.Contains(mirror.Requests, r => r.Path == "/main.cvd");
            Assert.StartsWith("Signaturen aktualisiert", _log.Recent()[0].Message);
            // The new signatures are used at once: the file that main.hdb names is caught.
            File.WriteAllBytes(Path.Combine(downloads, "tool.bin"), SeccavCliTests.EvilBytes);
            await Wait.For(_log, e => e.Message == "Schadsoftware erkannt: tool.bin");

            // Stop clears Running and writes the stop message as the newest event.
            monitor.Stop();
            Assert.False(monitor.Running);
            Assert.Equal("Dauerhafte Überwachung angehalten.", _log.Recent()[0].Message);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig); }
    }

    [Fact]
    public async Task Ransomware_SixtyRenamesToLocked_RaiseOneCritical()
    {
        // Sixty files exist before the detector starts; the missing folder is skipped, so the
        // start message counts one folder.
        var docs = Directory.CreateDirectory(_t["Documents"]).FullName;
        for (int i = 0; i < 60; i++) File.WriteAllText(Path.Combine(docs, $"brief{i}.txt"), "Inhalt");
        using var detector = new RansomwareDetector(_log);
        detector.Start([docs, _t["missing"]]);
        Assert.Equal("Ransomware-Erkennung aktiv für 1 Ordner.", _log.Recent()[0].Message);

        // All sixty renames append .locked, and the first non-Info ransomware event must be
        // Critical with a detail counting a new extension.
        foreach (var f in Directory.GetFiles(docs)) File.Move(f, f + ".locked");
        var alert = await Wait.For(_log, e => e.Source == "Ransomware" && e.Level != EventLevel.Info);
        Assert.Equal(EventLevel.Critical, alert.Level);
        Assert.Contains("× neue Endung", alert.Detail);
        // The half-second pause lets late events arrive before checking that the burst still
        // produced a single alert.
        await Task.Delay(500);
        Assert.Single(_log.Recent(), e => e.Source == "Ransomware" && e.Level != EventLevel.Info);
    }

    [Fact]
    public void Usb_NewDrive_IsReportedAndScanned()
    {
        // No removable drive can be mounted here: the watcher's handling of a new drive is run on a folder.
        var stick = Directory.CreateDirectory(_t["stick"]).FullName;
        // autorun.inf makes the connect event an Alert with that detail, and setup.com holds the
        // test malware text the scan must find.
        File.WriteAllText(Path.Combine(stick, "autorun.inf"), "[autorun]\nopen=setup.exe\n");
        File.WriteAllText(Path.Combine(stick, "setup.com"), SeccavCliTests.Eicar);
        using var usb = new UsbWatcher(() => true, new ScanEngine(), _log);
        usb.Start();   // the drives already there are not reported
        // Handle is non-public, so reflection calls it with the folder wrapped in a DriveInfo and
        // no cancellation.
        typeof(UsbWatcher).GetMethod("Handle", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(usb, [new DriveInfo(stick), CancellationToken.None]);

        // Expected: one connect Alert, one Critical naming the infected file's full path, a newest
        // summary of two files and one finding, and a Seen entry with the drive and its result.
        var plugged = _log.Recent().Single(e => e.Message.StartsWith("USB-Laufwerk angeschlossen: "));
        Assert.Equal((EventLevel.Alert, "Enthält autorun.inf"), (plugged.Level, plugged.Detail));
        Assert.Equal(EventLevel.Critical, _log.Recent().Single(e => e.Message == "Schadsoftware auf USB: " + Path.Combine(stick, "setup.com")).Level);
        Assert.Equal("USB-Laufwerk geprüft (2 Dateien): 1 Fund(e)", _log.Recent()[0].Message);
        Assert.Equal((stick, "1 Fund(e)"), (usb.Seen[0].Drive, usb.Seen[0].Result));
    }

    [Fact]
    public async Task Heartbeat_PostsState_LogsFirstFailureAndRecoveryOnly()
    {
        // The server callback reads status on each request, so changing it switches the answer for
        // the next SendAsync.
        var status = 200;
        var bodies = new List<(string? Auth, string Body)>();
        using var server = new Loopback(c =>
        {
            // The lock guards bodies against the server's request thread.
            lock (bodies) bodies.Add((c.Request.Headers["Authorization"], new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd()));
            c.Response.StatusCode = status;
        });
        // HeartbeatToken is expected verbatim in the Authorization header.
        var settings = new AppSettings { HeartbeatEnabled = true, HeartbeatUrl = server.Url, HeartbeatToken = "Bearer hb-token" };
        using var hb = new HeartbeatService(settings, _log, () => new { Host = "pc1", Level = EventLevel.Warning, Monitoring = true }, () => true);

        Assert.Equal((true, null), await hb.SendAsync());
        // The state object is posted with camelCase names and the enum written as its name.
        Assert.Equal(("Bearer hb-token", "{\"host\":\"pc1\",\"level\":\"Warning\",\"monitoring\":true}"), bodies[0]);
        Assert.NotNull(hb.LastSuccess);

        // Two failures in a row log one failure event and two successes after them log one
        // recovery event; LastError holds the HTTP status until a success clears it.
        status = 503;
        Assert.Equal((false, "HTTP 503"), await hb.SendAsync());
        Assert.False((await hb.SendAsync()).Ok);
        Assert.Equal("HTTP 503", hb.LastError);
        status = 200;
        Assert.True((await hb.SendAsync()).Ok);
        Assert.True((await hb.SendAsync()).Ok);
        Assert.Null(hb.LastError);
        Assert.Equal(new[] { "Monitoring-Server wieder erreichbar.", "Heartbeat an Monitoring-Server fehlgeschlagen." },
                     _log.Recent().Where(e => e.Source == "Heartbeat").Select(e => e.Message));

        // An empty URL posts nothing, so the server has still seen exactly the five earlier
        // requests.
        settings.HeartbeatUrl = "";
        Assert.Equal((false, "Kein Endpunkt konfiguriert."), await hb.SendAsync());
        Assert.Equal(5, bodies.Count);
    }

    [Fact]
    public void Notifications_FromEvents_KeptWithReadStateInAFile()
    {
        var settings = new AppSettings();
        var state = _t["notify/state.json"];
        // state.json holds the notifications; Posted passes each one together with whether it pops
        // up.
        var svc = new NotificationService(settings, state);
        var shown = new List<(UserNotification N, bool Popup)>();
        svc.Posted += (n, popup) => shown.Add((n, popup));
        svc.Attach(_log);

        // The Info event gives no notification, while the Critical and the Warning each give one,
        // in the order written.
        _log.Write(EventLevel.Info, "Downloads", "Download geprüft, keine Auffälligkeit: a.pdf");
        _log.Write(EventLevel.Critical, "Ransomware", "Möglicher Verschlüsselungs-Angriff.", new string('x', 130));
        _log.Write(EventLevel.Warning, "Integrität", "Neu: Dienste – x.service");

        var (n, popup) = shown[0];
        Assert.Equal(2, shown.Count);
        Assert.True(popup);
        Assert.Equal((NotifyKind.Security, EventLevel.Critical, "Kritische Sicherheitsmeldung", "Ereignisse"), (n.Kind, n.Level, n.Title, n.Target));
        // A 130-character detail is cut to 120 characters plus an ellipsis and joined to the
        // message with a dash.
        Assert.Equal("Möglicher Verschlüsselungs-Angriff. – " + new string('x', 120) + "…", n.Message);
        Assert.Equal("Integrität", shown[1].N.Target);
        // Both entries are unread, and UnreadWorst is the highest level among them.
        Assert.Equal((2, EventLevel.Critical), (svc.Unread, svc.UnreadWorst));

        // The read state is saved: a new service on the same file lists both entries newest first,
        // none unread, and still knows the send time under the key built from evt, source and
        // message.
        svc.MarkAllRead();
        var again = new NotificationService(settings, state);   // a restart reads the file
        Assert.Equal(new[] { "Sicherheitshinweis", "Kritische Sicherheitsmeldung" }, again.Recent.Select(x => x.Title));
        Assert.Equal((0, (EventLevel?)null), (again.Unread, again.UnreadWorst));
        Assert.NotNull(again.LastSent("evt|Ransomware|Möglicher Verschlüsselungs-Angriff."));
    }
}
