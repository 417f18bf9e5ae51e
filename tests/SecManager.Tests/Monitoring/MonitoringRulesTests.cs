/*
 * Tests the rules behind the jobs without timers or file watchers. The ransomware detector gets
 * changes with explicit times through Record, the monitor runs integrity checks on demand, and the
 * notification service is called with explicit times. The detector's limits are tested at their
 * edges: a rename burst, many distinct changes within ten seconds, slow appended renames, and
 * paths treated as noise. The monitor tests cover the premium gate, restart following
 * MonitorEnabled, the cap on single events with a summary, and a risk reported again once it has
 * gone and come back.
 */
using SecManager.Core;
using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Integrity;
using SecManager.Core.Monitoring;
using SecManager.Core.Notifications;
using static SecManager.Core.Monitoring.RansomwareDetector;

namespace SecManager.Tests.Monitoring;

/// <summary>The rules the jobs rest on: ransomware thresholds and windows, the monitor's gate and
/// reports, notification throttling and unread state.</summary>
public sealed class MonitoringRulesTests : IDisposable
{
    /// <summary>
    /// The fixed start time from which every Record and Notify time is offset, so windows and
    /// cooldowns can be tested to the second.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 3, 2, 9, 0, 0);
    private readonly TempDir _t = new();
    private readonly EventLog _log;

    public MonitoringRulesTests() => _log = new EventLog(_t["events.jsonl"]);
    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Only the events from the Ransomware source.
    /// </summary>
    private IEnumerable<SecurityEvent> Alerts => _log.Recent().Where(e => e.Source == "Ransomware");

    [Fact]
    public void Ransomware_RenameBurst_CriticalAtTwentyWithoutSlowWarning_ThenQuietForFiveMinutes()
    {
        var d = new RansomwareDetector(_log);
        // Nineteen renames at 100 ms steps raise nothing, and the twentieth at 2 s raises one
        // Critical. The renames at one per second up to 79 s fall inside the five-minute quiet
        // time and raise no slow-rename Warning either.
        for (int i = 1; i < 20; i++)
            d.Record($"/home/u/Documents/f{i}.docx.locked", T0.AddMilliseconds(100 * i), FileChange.Renamed, ".docx", $"/home/u/Documents/f{i}.docx");
        Assert.Empty(Alerts);
        d.Record("/home/u/Documents/f20.docx.locked", T0.AddSeconds(2), FileChange.Renamed, ".docx", "/home/u/Documents/f20.docx");
        Assert.Equal(EventLevel.Critical, Assert.Single(Alerts).Level);

        for (int i = 21; i < 80; i++)
            d.Record($"/home/u/Documents/f{i}.docx.locked", T0.AddSeconds(i), FileChange.Renamed, ".docx", $"/home/u/Documents/f{i}.docx");
        Assert.Single(Alerts);
    }

    [Fact]
    public void Ransomware_FortyDistinctChangesInTenSeconds_CreatedAndFreshSavesDoNotCount()
    {
        var d = new RansomwareDetector(_log);
        // Each photo is Created and then Changed 5 ms later; these 200 events must raise nothing.
        for (int i = 0; i < 100; i++)
        {
            d.Record($"/data/foto{i}.jpg", T0.AddMilliseconds(10 * i), FileChange.Created);
            d.Record($"/data/foto{i}.jpg", T0.AddMilliseconds(10 * i + 5), FileChange.Changed);
        }
        // These changes run from 20 s to 27.6 s in 0.2 s steps, one short of forty within ten
        // seconds.
        for (int i = 0; i < 39; i++) d.Record($"/data/a{i}.xlsx", T0.AddSeconds(20 + i * 0.2), FileChange.Changed);
        // The first 39 have left the window when the next 39 come.
        for (int i = 0; i < 39; i++) d.Record($"/data/b{i}.xlsx", T0.AddSeconds(40 + i * 0.2), FileChange.Deleted);
        Assert.Empty(Alerts);
        // At 48 s the window still holds b0 to b38 from 40 s onwards, so b39 is the 40th; the
        // deletes count together with this change.
        d.Record("/data/b39.xlsx", T0.AddSeconds(48), FileChange.Changed);
        Assert.Equal("40 Dateien in 10 s, zuletzt: /data/b39.xlsx", Assert.Single(Alerts).Detail);
    }

    [Fact]
    public void Ransomware_SlowAppendedRenames_WarningAtTheTenth_ThenTenMinutesCooldown()
    {
        var d = new RansomwareDetector(_log);
        // Every 20 s a rename appends to the old name. The tenth, at 200 s, gives a Warning
        // counting ten in five minutes, and the next ten, up to 400 s, fall inside the cooldown.
        for (int i = 1; i <= 20; i++)
        {
            d.Record($"/home/u/Desktop/r{i}.pdf.lck", T0.AddSeconds(20 * i), FileChange.Renamed, ".pdf", $"/home/u/Desktop/r{i}.pdf");
            Assert.Equal(i < 10 ? 0 : 1, Alerts.Count());
        }
        var w = Assert.Single(Alerts);
        Assert.Equal(EventLevel.Warning, w.Level);
        Assert.StartsWith("10 Dateien in 5 Min., 10× Endung angehängt, 10× gleiche neue Endung", w.Detail);
    }

    /// <summary>
    /// Paths under .git or node_modules, Office lock files starting with ~$ and .tmp files are
    /// ignored with either separator, even at 300 renames in 0.3 s.
    /// </summary>
    [Theory]
    [InlineData("/home/u/proj/.git/objects/o{0}")]
    [InlineData(@"C:\Users\u\proj\node_modules\m{0}.js")]
    [InlineData("/home/u/Documents/~$brief{0}.docx")]
    [InlineData("/home/u/Documents/save{0}.tmp")]
    public void Ransomware_NoiseIsIgnored_WithEitherSeparator(string pattern)
    {
        var d = new RansomwareDetector(_log);
        for (int i = 0; i < 300; i++)
            d.Record(string.Format(pattern, i), T0.AddMilliseconds(i), FileChange.Renamed, ".x", null);
        Assert.Empty(Alerts);
    }

    /// <summary>
    /// The downloads folder is never created, so a running monitor warns about it; signature
    /// auto-update is off, and premium comes from the delegate.
    /// </summary>
    private (MonitorService Monitor, AppSettings Settings, List<IntegrityItem> Items) Monitor(bool premium)
    {
        var settings = AppSettings.Load(_t["settings.json"]);
        settings.DownloadScanEnabled = true;
        settings.DownloadFolder = _t["no-downloads"];
        settings.AutoUpdateSignatures = false;
        var items = new List<IntegrityItem>();
        return (new MonitorService(settings, new ScanEngine(), new IntegrityService(_t["data"], [new ListCollector(items)]), _log, () => premium), settings, items);
    }

    [Fact]
    public async Task Monitor_WithoutPremium_StaysOff_AndRestartFollowsTheSetting()
    {
        var (free, _, _) = Monitor(premium: false);
        // Without premium Start leaves the monitor stopped and the signature update is refused,
        // each with its own message, newest first.
        free.Start();
        Assert.False(free.Running);
        Assert.False(await free.UpdateSignaturesAsync());
        Assert.Equal(new[] { "Signatur-Updates (SECCAV) sind in NEMESIS Shield Pro und Business enthalten.",
                             "Dauerhafte Überwachung ist eine Premium-Funktion (Lizenz eingeben)." }, _log.Recent().Select(e => e.Message));

        var (paid, settings, _) = Monitor(premium: true);
        // Restart follows MonitorEnabled: while it is off the monitor stays stopped, and once it
        // is on the monitor starts and warns about the missing folder; Dispose stops it again.
        paid.Restart();
        Assert.False(paid.Running);
        settings.MonitorEnabled = true;
        paid.Restart();
        Assert.True(paid.Running);
        Assert.Equal(EventLevel.Warning, _log.Recent().Single(e => e.Message.StartsWith("Downloadordner nicht gefunden")).Level);
        paid.Dispose();
        Assert.False(paid.Running);
    }

    [Fact]
    public async Task Monitor_ReportsEachChangeOnce_SummarisesTheMass_ReportsARiskAgainAfterItWasFixed()
    {
        var (m, _, items) = Monitor(premium: true);
        // The first run is the baseline; the second sees 25 new services, one new High account and
        // one new risk item, 27 deviations in all.
        await m.RunIntegrityAsync();
        for (int i = 0; i < 25; i++) items.Add(new("Dienste", $"s{i}.service", "aktiv", Severity.Medium));
        items.Add(new("Konten", "eve", "admin", Severity.High));
        var firewall = new IntegrityItem("Sicherheitseinstellungen", "Firewall", "aus", Severity.High, "Es ist keine Firewall aktiv.");
        items.Add(firewall);
        await m.RunIntegrityAsync();

        // The two critical changes come first and count towards the 20 single events.
        var ev = _log.Recent();
        // Twenty single events minus the two critical ones leaves 18 service warnings, and the
        // remaining 7 services go into one summary with counts per category.
        Assert.Equal(18, ev.Count(e => e.Level == EventLevel.Warning && e.Message.StartsWith("Neu: Dienste")));
        Assert.Equal(EventLevel.Critical, ev.Single(e => e.Message == "Neu: Konten – eve").Level);
        Assert.Equal("Dienste: 7 neu, 0 geändert, 0 entfernt", ev.Single(e => e.Message == "7 weitere Abweichungen (zusammengefasst)").Detail);
        // The risk text is logged as its own Critical event, apart from the deviations.
        Assert.Equal(EventLevel.Critical, ev.Single(e => e.Message == "Es ist keine Firewall aktiv.").Level);
        Assert.Equal("Prüfung abgeschlossen: 27 Abweichung(en), 1 Risiko(en)", ev[0].Message);

        // A run that finds nothing new adds exactly one event, the closing line.
        int before = _log.Recent(500).Count;
        await m.RunIntegrityAsync();   // nothing new: only the closing line
        Assert.Equal(before + 1, _log.Recent(500).Count);

        // Removing the firewall item and adding it back makes its risk new again, so its message
        // appears a second time.
        items.Remove(firewall);
        await m.RunIntegrityAsync();
        items.Add(firewall);
        await m.RunIntegrityAsync();
        Assert.Equal(2, _log.Recent(500).Count(e => e.Message == "Es ist keine Firewall aktiv."));
    }

    [Fact]
    public void Notify_ThrottlesPerKey_HonoursKindSwitchesAndPopupSettings()
    {
        var settings = new AppSettings();
        bool quiet = false;
        var svc = new NotificationService(settings, _t["n.json"], () => quiet);
        var popups = new List<bool>();
        svc.Posted += (_, p) => popups.Add(p);

        // Key k is throttled for 10 minutes from T0: it is refused at 9, allowed again at exactly
        // 10, and that time becomes the last send.
        Assert.True(svc.Notify("k", NotifyKind.Status, EventLevel.Warning, "T", "M", null, TimeSpan.FromMinutes(10), T0));
        Assert.False(svc.Notify("k", NotifyKind.Status, EventLevel.Warning, "T", "M", null, TimeSpan.FromMinutes(10), T0.AddMinutes(9)));
        Assert.True(svc.Notify("k", NotifyKind.Status, EventLevel.Warning, "T", "M", null, TimeSpan.FromMinutes(10), T0.AddMinutes(10)));
        Assert.Equal(T0.AddMinutes(10), svc.LastSent("k"));

        // With tips off a Tip is refused; a Report in quiet time is posted without a popup, and so
        // is a Promo with popups off, which gives popups true, true, false, false.
        settings.Notify.Tips = false;
        Assert.False(svc.Notify("tip", NotifyKind.Tip, EventLevel.Info, "Tipp", "M"));
        quiet = true;
        Assert.True(svc.Notify("r", NotifyKind.Report, EventLevel.Info, "Bericht", "M"));
        quiet = false;
        settings.Notify.Popups = false;
        Assert.True(svc.Notify("p", NotifyKind.Promo, EventLevel.Info, "Premium", "M"));
        Assert.Equal(new[] { true, true, false, false }, popups);
    }

    [Fact]
    public void NotifyFromEvents_SkipsInfoAndQuietSources_ThrottlesTheSameMessage_WorstUnreadLevel()
    {
        // Info events and the Telemetrie source give nothing, and the same Downloads message twice
        // counts once despite its different detail.
        var svc = new NotificationService(new AppSettings(), _t["n.json"]);
        svc.Attach(_log);
        _log.Write(EventLevel.Warning, "Telemetrie", "Ungewöhnlich viele Prozesse.");
        _log.Write(EventLevel.Info, "USB", "USB-Laufwerk angeschlossen: X");
        _log.Write(EventLevel.Warning, "Downloads", "Download nur teilweise geprüft: a.zip", "eins");
        _log.Write(EventLevel.Warning, "Downloads", "Download nur teilweise geprüft: a.zip", "zwei");
        Assert.Equal((1, EventLevel.Warning), (svc.Unread, svc.UnreadWorst));

        // The USB Alert and the Defender Critical add two more; the newest, from Defender, targets
        // Angriffserkennung.
        _log.Write(EventLevel.Alert, "USB", "USB-Laufwerk angeschlossen: Y", "Enthält autorun.inf");
        _log.Write(EventLevel.Critical, "Defender", "Bedrohung gefunden.");
        Assert.Equal((3, EventLevel.Critical), (svc.Unread, svc.UnreadWorst));
        Assert.Equal("Angriffserkennung", svc.Recent[0].Target);

        svc.MarkAllRead();
        // The short sleep places the next event's time clearly after the MarkAllRead call.
        Thread.Sleep(20);
        _log.Write(EventLevel.Alert, "Heartbeat", "Heartbeat an Monitoring-Server fehlgeschlagen.");
        // A heartbeat failure is unread again at Alert and targets the SIEM link page.
        Assert.Equal((1, EventLevel.Alert, "SIEM-Anbindung"), (svc.Unread, svc.UnreadWorst, svc.Recent[0].Target));
    }

    [Fact]
    public void Notifications_DamagedStateFile_StartsEmpty()
    {
        // A state file with broken JSON gives an empty list and no worst level, and the next
        // Notify rewrites the file, so a new service reads one entry.
        var state = _t.Write("n.json", "{ kaputt");
        var svc = new NotificationService(new AppSettings(), state);
        Assert.Empty(svc.Recent);
        Assert.Null(svc.UnreadWorst);
        svc.Notify("k", NotifyKind.Security, EventLevel.Warning, "T", "M");
        Assert.Single(new NotificationService(new AppSettings(), state).Recent);
    }
}
