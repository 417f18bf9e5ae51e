/*
 * Runs the detection service end to end over a temporary folder and an event log file. RunOnce
 * turns events written to the log into alerts; measures are then applied and undone, the attack
 * path is reported, and Defender's state and findings arrive through the bridge. PsDefender and
 * FixedProbe supply fixed input: one passes JSON text through the PowerShell source's parsers, and
 * the other answers every file question the same way. The static Service factory wires stubs for
 * scanning, telemetry, persistence and Defender actions, and DetectionRulesTests shares it.
 * Several facts build a second service over the same folder to check what was saved to disk.
 */
using SecManager.Core;
using SecManager.Core.Detection;
using SecManager.Core.Events;
using EventLog = SecManager.Core.Events.EventLog;

namespace SecManager.Tests.Detection;

/// <summary>Defender as its PowerShell source hands it over: the JSON that the scripts print, read by
/// the source's own parsers.</summary>
public sealed class PsDefender(string status, string detections) : IDefenderSource
{
    /// <summary>
    /// Active reports real-time, antivirus, service and tamper protection as on, with signatures
    /// one day old.
    /// </summary>
    public const string Active = """{"rt":true,"av":true,"svc":true,"tamper":true,"age":1,"mode":"Normal"}""";
    /// <summary>
    /// Both members hand the fixed text to the source's static parsers, so the JSON is read the way
    /// the scripts' output would be; since is ignored.
    /// </summary>
    public DefenderStatus GetStatus() => PowerShellDefenderSource.ParseStatus(status);
    public List<DefenderDetection> GetDetections(DateTime since) => PowerShellDefenderSource.ParseDetections(detections);

    /// <summary>
    /// In the $$ raw string, {{...}} is the interpolation and single braces are literal JSON; res
    /// is inserted unquoted, so callers pass a JSON string or array, and time uses the round-trip
    /// "o" format.
    /// </summary>
    public static string Detection(string id, DateTime time, string res, bool ok = false, int clean = 0) =>
        $$"""{"id":"{{id}}","name":"Trojan:Win32/Test","time":"{{time:o}}","process":"","ok":{{(ok ? "true" : "false")}},"clean":{{clean}},"exec":0,"res":{{res}}}""";
}

/// <summary>A file probe with fixed answers, for the vector report.</summary>
public sealed class FixedProbe : IFileProbe
{
    /// <summary>
    /// Every path exists, is 2 bytes long and unsigned, with a hash of 64 'a's; the vector report
    /// prints the first 16 of them.
    /// </summary>
    public FileFacts Facts(string path) => new(true, 2, new DateTime(2026, 3, 2, 9, 0, 0), new string('a', 64), "nicht signiert", null!, null!);
    /// <summary>
    /// Every file counts as running and none as removable, which AnalyzeVector reports as an open
    /// trace.
    /// </summary>
    public bool IsRunning(string path) => true;
    public bool IsRemovable(string path) => false;
    /// <summary>
    /// Any file has helper.dll as its neighbour, which shows up in the findings.
    /// </summary>
    public IReadOnlyList<string> Neighbors(string path, DateTime around, TimeSpan window, int max) => ["helper.dll"];
}

/// <summary>The jobs of attack detection, each from its start: events to alert, a counter-measure
/// and its undo, the attack-path report, and Defender's state and findings through its source.</summary>
public sealed class DetectionJobTests : IDisposable
{
    /// <summary>
    /// Each fact gets its own temp folder, an event log in events.jsonl there, and default
    /// settings.
    /// </summary>
    private readonly TempDir _t = new();
    private readonly EventLog _log;
    private readonly AppSettings _settings = new();

    public DetectionJobTests() => _log = new EventLog(_t["events.jsonl"]);
    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Every collaborator is a stub: scans answer with fixed texts, telemetry yields nothing,
    /// persistence defaults to an empty map and Defender to NoDefender, so only the log and the
    /// given arguments drive the service.
    /// </summary>
    internal static DetectionService Service(TempDir t, EventLog log, AppSettings s, IDefenderSource? defender = null,
        Func<Dictionary<string, string>>? persistence = null, Func<DateTime>? now = null, Func<string>? quickScan = null) =>
        new(() => s, log, t.Path, scan: p => "sauber: " + p, telemetry: () => [], now: now,
            defenderScan: quickScan ?? (() => "Schnellscan gestartet."), persistence: persistence ?? (() => new()),
            defender: defender ?? new NoDefender(), defenderFileScan: p => "Defender prüft die Datei.", openDefender: () => "geöffnet");

    private DetectionService Service(IDefenderSource? defender = null, Func<Dictionary<string, string>>? persistence = null) =>
        Service(_t, _log, _settings, defender, persistence);

    [Fact]
    public void RunOnce_EventsOfTheSources_BecomeOneStoredAlert_LoggedUnderAngriffserkennung()
    {
        var file = _t.Write("drop/miner", "x");
        _log.Write(EventLevel.Info, "Ransomware", "Ransomware-Erkennung aktiv für 2 Ordner.");
        _log.Write(EventLevel.Info, "USB", "USB-Laufwerk angeschlossen: /media/u/STICK");
        _log.Write(EventLevel.Warning, "Downloads", "Downloadordner nicht gefunden – keine automatische Prüfung.", "/home/u/Downloads");
        _log.Write(EventLevel.Warning, "SSH", "Anmeldung nach Fehlversuchen: root von 203.0.113.9", "23 Fehlversuche");
        _log.Write(EventLevel.Warning, "Dienste", "Neuer Dienst mit verdächtigem Pfad: upd.service", "ExecStart=" + file);
        _log.Write(EventLevel.Critical, "Downloads", "Schadsoftware erkannt: miner", file + " – EICAR");

        var svc = Service();
        // All six events fold into a single alert.
        var a = Assert.Single(svc.RunOnce());
        // 12 + 7 + 5 and 2 for each of the two further phases; the start-up messages and the
        // download monitor's own warning are no hints.
        Assert.Equal((AlertSeverity.Intrusion, 28.0, 3, AlertStatus.New), (a.Severity, a.Score, a.Reasons.Count, a.Status));
        // The title comes from the successful SSH login.
        Assert.StartsWith("SSH-Anmeldung gelang", a.Title);
        // OpenCount and WorstOpen both reflect the new alert.
        Assert.Equal((1, AlertSeverity.Intrusion), (svc.OpenCount, svc.WorstOpen));
        var e = _log.Recent(1)[0];
        // The alert is logged at Alert level under AttackDetector.OwnSource, with the German
        // severity name in brackets after the prefix.
        Assert.Equal((EventLevel.Alert, AttackDetector.OwnSource), (e.Level, e.Source));
        Assert.StartsWith("Angriffserkennung (hoch): SSH-Anmeldung", e.Message);

        Assert.Empty(svc.RunOnce());                       // its own event is no new hint
        Assert.Equal(a.Id, Assert.Single(Service().Alerts).Id);   // read back from detections.json
        Assert.True(File.Exists(_t["detections.json"]));
    }

    [Fact]
    public void Quarantine_MovesTheNamedFile_HandlesTheAlert_AndUndoPutsItBack()
    {
        var file = _t.Write("drop/tool.exe", "MZ");
        // The detail is the path, a dash and the finding name; the measures and the quarantine
        // below act on that path.
        _log.Write(EventLevel.Critical, "Downloads", "Schadsoftware erkannt: tool.exe", file + " – Trojan");
        var svc = Service();
        var a = Assert.Single(svc.RunOnce());
        // A file finding offers scan, quarantine and terminate for the file, a Defender quick scan
        // and two pages, in this order.
        Assert.Equal([MeasureKind.ScanFile, MeasureKind.Quarantine, MeasureKind.Terminate, MeasureKind.DefenderQuickScan, MeasureKind.OpenPage, MeasureKind.OpenPage],
            svc.MeasuresFor(a).Select(m => m.Kind));
        var q = svc.MeasuresFor(a).Single(m => m.Kind == MeasureKind.Quarantine);

        // A dry run succeeds but leaves the file in place and records no action.
        Assert.True(svc.Apply(a.Id, q, "admin", dryRun: true).Ok);
        Assert.True(File.Exists(file));
        Assert.Empty(svc.Alerts[0].Actions);

        // A real run moves the file, marks the alert Handled, stores the rollback token and logs
        // the measure.
        var r = svc.Apply(a.Id, q, "admin");
        Assert.True(r.Ok, r.Message);
        Assert.False(File.Exists(file));
        a = svc.Alerts[0];
        Assert.Equal(AlertStatus.Handled, a.Status);
        Assert.Equal([r.RollbackToken!], a.QuarantineTokens);
        Assert.Equal("Gegenmaßnahme: In Quarantäne verschieben: tool.exe", _log.Recent(1)[0].Message);

        // Once a token is stored, MeasuresFor offers exactly one Undo.
        var undo = Assert.Single(svc.MeasuresFor(a), m => m.Kind == MeasureKind.Undo);
        Assert.True(svc.Apply(a.Id, undo, "admin").Ok);
        Assert.Equal("MZ", File.ReadAllText(file));
        // A fresh service reads the alert from disk with its token list empty, so the undo was
        // saved; the two actions are the quarantine and the undo, since the dry run left none.
        Assert.Empty(Service().Alerts[0].QuarantineTokens);
        Assert.Equal(2, svc.Alerts[0].Actions.Count);
    }

    [Fact]
    public void AnalyzeVector_JoinsDefendersFinding_TheAutostartEntry_AndWhatIsStillLeft()
    {
        var file = _t.Write("drop/x.exe", "MZ");
        // res is one JSON string joining the file and the URL with |, which yields both the
        // Delivery step and its link.
        var found = PsDefender.Detection("{A1}", DateTime.Now.AddMinutes(-2), $"\"file:_{file}|https://evil.example/x.exe\"");
        // The key is kind|name with the command line as value; it names the same file as
        // Defender's finding.
        var persistence = new Dictionary<string, string> { [@"Autostart|HKCU\Run: upd"] = file + " /silent" };
        var svc = Service(new PsDefender(PsDefender.Active, found), () => persistence);
        var a = Assert.Single(svc.RunOnce());
        // Defender's finding joins the alert as an evidence id made of DF- and the finding's id.
        Assert.Contains("DF-{A1}", a.EvidenceIds);

        var v = svc.AnalyzeVector(a.Id, new FixedProbe());
        Assert.Equal(
        [
            "Delivery: „x.exe“ wurde aus dem Internet geladen: https://evil.example/x.exe",
            "Execution: Defender erkannte „Trojan:Win32/Test“ (NICHT behandelt)",
            @"Persistence: Autostart-Eintrag „HKCU\Run: upd“ verweist auf „x.exe“",
        ], v.Steps.Select(s => $"{s.Phase}: {s.Text}"));
        // The autostart entry still points to the file, and FixedProbe reports it as running and
        // present, so all three traces stay open.
        Assert.Equal([@"Autostart-Eintrag „HKCU\Run: upd“ verweist auf „x.exe“", "„x.exe“ läuft noch", "„x.exe“ liegt noch auf dem Rechner"], v.OpenTraces);
        // The hash is cut to 16 characters and an ellipsis.
        Assert.Equal(["„x.exe“: 2 Bytes, nicht signiert, SHA-256 aaaaaaaaaaaaaaaa…", "Weitere Dateien im selben Ordner zur selben Zeit: helper.dll"], v.Findings);
        Assert.StartsWith("Es sind Spuren offen", v.Recommendation);
        // An unknown alert id gives a report whose recommendation says the alert was not found.
        Assert.Equal("Warnung nicht gefunden.", svc.AnalyzeVector("A-0").Recommendation);
    }

    [Fact]
    public void DefenderBridge_ReadsStateAndFindingsFromItsSource_AndReportsEachOnce()
    {
        // now is fixed, so both bridges judge the same 15-minute window.
        var now = DateTime.Now;
        var status = """{"rt":false,"av":true,"svc":true,"tamper":false,"age":9,"mode":"Normal"}""";
        // Four backslashes in the C# literal become two in the JSON text and one after parsing,
        // which gives file:_C:\a.exe.
        var findings = "[" + PsDefender.Detection("old", now.AddHours(-2), "\"file:_C:\\\\a.exe\"") + ","
                     + PsDefender.Detection("new", now.AddMinutes(-1), "[\"file:_C:\\\\b.exe\",\"regkey:_HKCU\\\\Run\"]", ok: true, clean: 2) + "]";
        var bridge = new DefenderBridge(_log, _t.Path, new PsDefender(status, findings), () => now);

        // Three events are reported: real-time protection off, signatures nine days old, and the
        // new finding; the old finding lies two hours back, outside the first run's window.
        Assert.Equal(3, bridge.Poll());
        Assert.Equal(
        [
            (EventLevel.Critical, "Defender: Echtzeitschutz ist aus", null),
            (EventLevel.Warning, "Defender: Signaturen sind 9 Tage alt", null),
            // The first run reports only the last 15 minutes; a handled finding is Info.
            (EventLevel.Info, "Defender: Trojan:Win32/Test – in Quarantäne", "DF-new"),
        ], _log.Recent().Reverse().Select(e => (e.Level, e.Message, e.Id?.StartsWith("DF-") == true ? e.Id : null)));
        // Resources are joined with semicolons, with a regkey shown as Registrierung, before the
        // finding part.
        Assert.StartsWith(@"C:\b.exe; Registrierung | Fund ", _log.Recent(1)[0].Detail);
        Assert.Equal((true, false, 9), (bridge.Status.Known, bridge.Status.RealTime, bridge.Status.SignatureAgeDays));
        // For matches paths regardless of case.
        Assert.Single(bridge.For(@"c:\B.EXE"));

        // A second poll with nothing changed reports nothing.
        Assert.Equal(0, bridge.Poll());
        // A new bridge reports the state again, but not the findings: the seen ids are kept on disk.
        Assert.Equal(2, new DefenderBridge(_log, _t.Path, new PsDefender(status, findings), () => now).Poll());
        // Empty status text gives the shared Unknown instance, and broken JSON gives no findings
        // rather than an exception.
        Assert.Same(DefenderStatus.Unknown, new PsDefender("", "").GetStatus());
        Assert.Empty(new PsDefender("", "{kaputt").GetDetections(now));
    }
}
