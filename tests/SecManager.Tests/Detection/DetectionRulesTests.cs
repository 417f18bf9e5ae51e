/*
 * Pins the individual rules of attack detection: how AttackDetector.Classify weighs single events
 * and how Analyze groups and scores them. It also covers how DetectionService merges new clusters
 * into stored alerts and which measures it offers and accepts, plus the input checks of
 * ElevatedActions. Events come either from Ev, which places them at fixed minutes after T0 with
 * ids built from source and minute, or from the real event log that RunOnce reads. Service reuses
 * DetectionJobTests.Service over this fact's folder, log and settings, so changing _settings
 * reaches the service it built. The last facts probe helpers that act only on Windows and return
 * early on the platform they skip.
 */
using SecManager.Core;
using SecManager.Core.Autopilot;
using SecManager.Core.Detection;
using SecManager.Core.Events;
using SecManager.Core.Response;
using EventLog = SecManager.Core.Events.EventLog;

namespace SecManager.Tests.Detection;

/// <summary>The rules the detection jobs rest on: classification weights, the grouping window and the
/// shared path, score to severity, merging with stored alerts, status changes, the measures an alert
/// offers, and the checks of the Windows-only helpers.</summary>
public sealed class DetectionRulesTests : IDisposable
{
    /// <summary>
    /// A fixed base time keeps cluster windows and the expected first and last times exact.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 3, 2, 9, 0, 0);
    private readonly TempDir _t = new();
    private readonly EventLog _log;
    private readonly AppSettings _settings = new();

    public DetectionRulesTests() => _log = new EventLog(_t["events.jsonl"]);
    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Optional parts pass straight through to the shared factory, so each fact stubs only what it
    /// needs.
    /// </summary>
    private DetectionService Service(IDefenderSource? defender = null, Func<Dictionary<string, string>>? persistence = null,
        Func<DateTime>? now = null, Func<string>? quickScan = null) =>
        DetectionJobTests.Service(_t, _log, _settings, defender, persistence, now, quickScan);

    /// <summary>
    /// The id E-source-minute stays unique as long as no two events share both source and minute.
    /// </summary>
    private static SecurityEvent Ev(int minute, string source, string message, string? detail = null, EventLevel level = EventLevel.Warning) =>
        new(T0.AddMinutes(minute), level, source, message, detail, $"E-{source}-{minute}");

    /// <summary>
    /// Rule keys of file and service hints carry the path in lower case after a |; start-up
    /// notices, the detector's own alert, monitor trouble and a removed autostart are no hint at
    /// all.
    /// </summary>
    [Theory]
    [InlineData("Ransomware", EventLevel.Info, "Ransomware-Erkennung aktiv für 2 Ordner.", null, null, 0)]
    [InlineData("Angriffserkennung", EventLevel.Alert, "Angriffserkennung (hoch): Einbruch", null, null, 0)]
    [InlineData("Downloads", EventLevel.Warning, "Downloadordner nicht gefunden – keine automatische Prüfung.", null, null, 0)]
    [InlineData("Downloads", EventLevel.Warning, "Überwachung des Downloadordners gestört (zu viele Ereignisse).", null, null, 0)]
    [InlineData("Downloads", EventLevel.Warning, "Verdächtige Datei: a.js", "/home/u/Downloads/a.js – Skript", "malware-file|/home/u/downloads/a.js", 3)]
    [InlineData("Ransomware", EventLevel.Warning, "Verdacht auf langsame Verschlüsselung: Dateien werden nach und nach umbenannt.", null, "ransomware-slow", 8)]
    [InlineData("Telemetrie", EventLevel.Critical, "Neuer Dienst mit verdächtigem Pfad installiert", @"C:\Users\u\AppData\Local\Temp\s.exe", @"service-susp|c:\users\u\appdata\local\temp\s.exe", 5)]
    [InlineData("Integrität", EventLevel.Warning, "Neu: Konten – Konto: eve", null, "int-account", 3)]
    [InlineData("Integrität", EventLevel.Critical, "Geändert: Autostart – Benutzer: x.desktop", null, "int-autostart", 4)]
    [InlineData("Integrität", EventLevel.Critical, "Entfernt: Autostart – Benutzer: x.desktop", null, null, 0)]
    [InlineData("Persistenz", EventLevel.Warning, "Neu: Hosts-Eintrag – 10.0.0.9 bank.example", "aktiv", "persist-hosts", 3)]
    public void Classify_RuleAndWeight(string source, EventLevel level, string message, string? detail, string? rule, int weight)
    {
        // Classify returns null for an event that is no hint; ?. and ?? 0 turn that into the rows
        // with a null rule and weight 0.
        var i = AttackDetector.Classify(new SecurityEvent(T0, level, source, message, detail, "E-1"));
        Assert.Equal(rule, i?.Rule);
        Assert.Equal(weight, i?.Weight ?? 0);
    }

    [Fact]
    public void PersistenceProbe_FirstRunIsTheBaseline_ThenSuspiciousAutostartsWeighFive()
    {
        // The map is keyed kind|name with the command line as value, and the function hands the
        // probe a new copy of it on each call.
        var map = new Dictionary<string, string> { [@"Autostart|HKCU\Run: OneDrive"] = @"C:\Program Files\OneDrive\OneDrive.exe" };
        var probe = new PersistenceProbe(_t.Path, _log, () => new(map));
        // The first run records the baseline and reports nothing.
        Assert.Equal(0, probe.Run());
        map[@"Autostart|HKCU\Run: upd"] = @"C:\Users\u\AppData\Local\Temp\upd.exe";
        map[@"Autostart|HKCU\Run: OneDrive"] = @"C:\Program Files\OneDrive\OneDrive.exe /background";
        // Two changes are found: OneDrive's command line gained /background, and a new autostart
        // runs from a Temp folder.
        Assert.Equal(2, probe.Run());
        // Nothing changed since the last run, so nothing is reported.
        Assert.Equal(0, probe.Run());

        var events = _log.Recent().Reverse().ToList();
        // Recent is newest first, so Reverse gives the writing order, the change before the new
        // entry; the Temp path makes the new entry Critical.
        Assert.Equal([(EventLevel.Warning, @"Geändert: Autostart – HKCU\Run: OneDrive"), (EventLevel.Critical, @"Neu: Autostart – HKCU\Run: upd")],
            events.Select(e => (e.Level, e.Message)));
        // Classify weighs the changed autostart at 2 and the new one from a Temp path at 5.
        Assert.Equal([2, 5], events.Select(e => AttackDetector.Classify(e)!.Weight));
    }

    [Fact]
    public void Analyze_GroupsWithinThirtyMinutesOfTheNewest_AndJoinsClustersNamingTheSamePath()
    {
        // Minutes 0, 25 and 50 chain into one cluster because each event lies within 30 minutes of
        // the cluster's newest, though 0 and 50 are 50 apart; a 31-minute gap splits them into
        // two.
        Assert.Single(AttackDetector.Analyze([Ev(0, "Dienste", "Neu: a.service"), Ev(25, "Dienste", "Neu: b.service"), Ev(50, "Zeitplan", "Neu: c.timer")]));
        Assert.Equal(2, AttackDetector.Analyze([Ev(0, "Dienste", "Neu: a.service"), Ev(31, "Zeitplan", "Neu: c.timer")]).Count);

        // Hours apart, but naming the same program: one picture; the cron entry between stays apart.
        var found = AttackDetector.Analyze(
        [
            Ev(0, "Dienste", "Neu: x.service mit verdächtigem Pfad", "/tmp/.x/run"),
            Ev(100, "Zeitplan", "Neu: cron", "* * * * * root sh -c 'uname'"),
            Ev(200, "Netzwerk", "Neuer offener Port 4444", "/tmp/.x/run lauscht"),
        ]);
        Assert.Equal(2, found.Count);
        var joined = Assert.Single(found, c => c.EvidenceIds.Count == 2);
        // The joined cluster spans its first and last events, minute 0 to minute 200.
        Assert.Equal((T0, T0.AddMinutes(200)), (joined.FirstTime, joined.LastTime));
        // since drops earlier events, so an event at T0 with since at T0 plus one minute leaves
        // nothing.
        Assert.Empty(AttackDetector.Analyze([Ev(0, "Dienste", "Neu: a.service")], since: T0.AddMinutes(1)));
    }

    /// <summary>
    /// The same event is scored at different sensitivities: niedrig lowers the step the score
    /// reaches and hoch raises it, while the firewall message gives no cluster at all.
    /// </summary>
    [Theory]
    [InlineData("normal", "Deception", "Köder berührt", AlertSeverity.Intrusion)]
    [InlineData("niedrig", "Deception", "Köder berührt", AlertSeverity.Critical)]
    [InlineData("normal", "SSH", "root-Anmeldung von 203.0.113.9", AlertSeverity.Notice)]
    [InlineData("hoch", "SSH", "root-Anmeldung von 203.0.113.9", AlertSeverity.Suspicious)]
    [InlineData("normal", "Sicherheitseinstellung", "Firewall aus", null)]
    public void Score_ToSeverity_BySensitivity(string sensitivity, string source, string message, AlertSeverity? expected) =>
        Assert.Equal(expected, AttackDetector.Analyze([Ev(0, source, message)], sensitivity).SingleOrDefault()?.Severity);

    [Fact]
    public void Score_AddsRepeatsUpToTwo_AndTwoForEachFurtherPhase()
    {
        // defender-off 5 + service-susp 5 + one more phase: 12.
        var c = Assert.Single(AttackDetector.Analyze(
        [
            Ev(0, "Telemetrie", "Defender-Echtzeitschutz wurde ausgeschaltet", level: EventLevel.Critical),
            Ev(1, "Telemetrie", "Neuer Dienst mit verdächtigem Pfad installiert", @"C:\Temp\a.exe", EventLevel.Critical),
        ]));
        // 5 + 5 + 2 = 12 reaches Intrusion when no sensitivity is given.
        Assert.Equal((12.0, AlertSeverity.Intrusion), (c.Score, c.Severity));
        // A reason names the phase, then the message and its weight; the defender-off event comes
        // first.
        Assert.Equal("Schutz umgehen: Defender-Echtzeitschutz wurde ausgeschaltet (Gewicht 5)", c.Reasons[0]);

        // The same rule on four programs: 3 + 2, in one bullet with a count.
        var r = Assert.Single(AttackDetector.Analyze(Enumerable.Range(0, 4).Select(i => Ev(i, "Dienste", "Neu: s.service", $"/usr/lib/s{i}"))));
        // Counting every hit would give 4 × 3 = 12; the repeats add only 2 together, so the score
        // is 5.
        Assert.Equal(5.0, r.Score);
        Assert.Equal(["Festsetzen: Neuer oder geänderter Systemdienst (Gewicht 3) ×4"], r.Reasons);
    }

    [Fact]
    public void RunOnce_MergesWithTheStoredAlert_ARaiseReopensAcknowledged_ButNotDismissed()
    {
        var svc = Service();
        // A single service with a suspicious path is Suspicious, which the alert event names
        // niedrig.
        _log.Write(EventLevel.Warning, "Dienste", "Neu: a.service mit verdächtigem Pfad", "/tmp/a");
        var a = Assert.Single(svc.RunOnce());
        Assert.Equal(AlertSeverity.Suspicious, a.Severity);
        Assert.Equal("Angriffserkennung (niedrig): Neuer oder geänderter Dienst startet ein Programm aus /tmp, /dev/shm oder einem Home-Verzeichnis", AlertEvent());
        // Status changes are saved at once, as the fresh service reading them back shows.
        svc.SetStatus(a.Id, AlertStatus.Acknowledged);
        Assert.Equal(AlertStatus.Acknowledged, Service().Alerts[0].Status);       // kept on disk

        _log.Write(EventLevel.Warning, "Dienste", "Neu: b.service");
        // A second service event raises the same alert to Critical; the raise reopens the
        // acknowledged alert as New and logs it again at Alert level.
        var raised = Assert.Single(svc.RunOnce());
        Assert.Equal((a.Id, AlertStatus.New, AlertSeverity.Critical), (raised.Id, raised.Status, raised.Severity));
        Assert.Equal(EventLevel.Alert, _log.Recent(1)[0].Level);

        // A dismissed alert still takes the new evidence and severity but stays dismissed, is not
        // returned from RunOnce and is not counted as open.
        svc.SetStatus(a.Id, AlertStatus.Dismissed);
        _log.Write(EventLevel.Warning, "Konten", "UID-0-Konto toor");
        Assert.Empty(svc.RunOnce());
        Assert.Equal((AlertStatus.Dismissed, AlertSeverity.Intrusion, 0), (svc.Alerts[0].Status, svc.Alerts[0].Severity, svc.OpenCount));
        // The UID-0 event makes no second alert.
        Assert.Single(svc.Alerts);
    }

    /// <summary>
    /// The message of the newest event the detector logged under its own source.
    /// </summary>
    private string AlertEvent() => _log.Recent().First(e => e.Source == AttackDetector.OwnSource).Message;

    [Fact]
    public void RunOnce_ANoticeIsKeptButNeitherNotifiedNorCounted_AndOldAlertsAreResolved()
    {
        // The lambda captures now, so moving the variable later also moves the service's clock.
        var now = DateTime.Now;
        var svc = Service(now: () => now);
        _log.Write(EventLevel.Warning, "Dienste", "Neu: backup.service");
        // A Notice is stored, but RunOnce returns nothing for it and OpenCount stays 0, while
        // WorstOpen still names it.
        Assert.Empty(svc.RunOnce());
        Assert.Equal((0, AlertSeverity.Notice), (svc.OpenCount, svc.WorstOpen));
        Assert.Equal("Hinweis", DetectionService.SeverityName(svc.Alerts[0].Severity));

        // Twenty-five hours later the stored alert is resolved, and nothing is left as worst open.
        now = now.AddHours(25);
        svc.RunOnce();
        Assert.Equal(AlertStatus.Resolved, svc.Alerts[0].Status);
        Assert.Null(svc.WorstOpen);

        // The service reads this same settings object, so switching detection off takes effect
        // without a new service.
        _settings.Detection.Enabled = false;
        Assert.Empty(svc.RunOnce());
    }

    /// <summary>
    /// Each step has its own German name, and any value outside the four named steps, here -1, is
    /// called kritisch.
    /// </summary>
    [Theory]
    [InlineData(AlertSeverity.Notice, "Hinweis")]
    [InlineData(AlertSeverity.Suspicious, "niedrig")]
    [InlineData(AlertSeverity.Critical, "mittel")]
    [InlineData(AlertSeverity.Intrusion, "hoch")]
    [InlineData((AlertSeverity)(-1), "kritisch")]
    public void SeverityName_OneNamePerStep(AlertSeverity s, string name) => Assert.Equal(name, DetectionService.SeverityName(s));

    [Fact]
    public void MeasuresFor_DefenderLeading_OffersItsScanFirst_AndOnlyAdviceForWhatItHandled()
    {
        // mine is a finding Defender left alone, and done is one it handled, matched to the event
        // by path.
        var mine = _t.Write("drop/mine.exe", "MZ");
        var done = _t.Write("drop/done.exe", "MZ");
        // ok true with clean 2 marks the finding as handled, which the advice words as in
        // Quarantäne.
        var handled = PsDefender.Detection("h1", DateTime.Now.AddMinutes(-1), $"\"file:_{done}\"", ok: true, clean: 2);
        var svc = Service(new PsDefender(PsDefender.Active, "[" + handled + "]"));
        _log.Write(EventLevel.Critical, "Downloads", "Schadsoftware erkannt: mine.exe", mine + " – Trojan");
        _log.Write(EventLevel.Critical, "Downloads", "Schadsoftware erkannt: done.exe", done + " – Trojan");
        _log.Write(EventLevel.Warning, "Konten", "Neues Mitglied der Gruppe sudo: eve");
        var a = Assert.Single(svc.RunOnce());

        var m = svc.MeasuresFor(a);
        // With Defender active, its file scan comes first for an unhandled file, ahead of the
        // service's own scan, quarantine and terminate.
        Assert.Equal([MeasureKind.DefenderFileScan, MeasureKind.ScanFile, MeasureKind.Quarantine, MeasureKind.Terminate],
            m.Where(x => x.Target == mine).Select(x => x.Kind));
        Assert.StartsWith("Zusätzlich mit NEMESIS Engine prüfen", m.Single(x => x.Kind == MeasureKind.ScanFile).Label);
        // For the handled file, only one Advice is offered, and it cannot be executed.
        var advice = Assert.Single(m, x => x.Target == done);
        Assert.Equal((MeasureKind.Advice, false), (advice.Kind, advice.Executable));
        Assert.StartsWith("Defender hat „done.exe“ bereits behandelt (in Quarantäne)", advice.Label);
        // Defender's page and password advice are offered, but the immediate network cut is not
        // offered for this mix of hints.
        Assert.Contains(m, x => x.Kind == MeasureKind.OpenDefender);
        Assert.Contains(m, x => x.Label == "Passwörter ändern");
        Assert.DoesNotContain(m, x => x.Label.StartsWith("Sofort: Netzwerk trennen"));

        var scan = m.Single(x => x.Kind == MeasureKind.DefenderFileScan);
        Assert.Equal("Defender prüft die Datei.", svc.Apply(a.Id, scan, "admin").Message);
        // A measure aimed at a path that none of the alert's events names is refused.
        Assert.Equal("Ziel kommt in den beobachteten Ereignissen nicht vor.", svc.Apply(a.Id, scan with { Target = _t["other.exe"] }, "admin").Message);
    }

    [Fact]
    public void AnalyzeVector_AFileLeftBesideOneDefenderHandled_IsStillAnOpenTrace()
    {
        var done = _t.Write("drop/done.exe", "MZ");
        var left = _t.Write("drop/left.exe", "MZ");
        var handled = PsDefender.Detection("h1", DateTime.Now.AddMinutes(-1), $"\"file:_{done}\"", ok: true, clean: 2);
        _log.Write(EventLevel.Critical, "Downloads", "Schadsoftware erkannt: done.exe", done + " – Trojan");
        _log.Write(EventLevel.Critical, "Downloads", "Schadsoftware erkannt: left.exe", left + " – Trojan");
        var svc = Service(new PsDefender(PsDefender.Active, "[" + handled + "]"));
        var a = Assert.Single(svc.RunOnce());
        // FixedProbe says every file runs, so done.exe is still listed as running; only left.exe
        // is listed as still on disk, since Defender handled done.exe.
        Assert.Equal(["„done.exe“ läuft noch", "„left.exe“ läuft noch", "„left.exe“ liegt noch auf dem Rechner"],
            svc.AnalyzeVector(a.Id, new FixedProbe()).OpenTraces);
    }

    [Fact]
    public void Apply_RefusesAdviceAndPages_AndAFailedDefenderStartIsNoSuccess()
    {
        // The quick scan function returns a failure text, which Apply must report as not Ok.
        var svc = Service(quickScan: () => "Schnellscan konnte nicht gestartet werden.");
        _log.Write(EventLevel.Critical, "Ransomware", "Möglicher Verschlüsselungs-Angriff: viele Dateien in kurzer Zeit geändert.");
        var a = Assert.Single(svc.RunOnce());
        var m = svc.MeasuresFor(a);
        // A mass-encryption hint offers the immediate network cut, as advice that cannot be
        // executed.
        Assert.Contains(m, x => x.Label == "Sofort: Netzwerk trennen");
        // Advice, page openers and an unknown alert id are each refused with their own message.
        Assert.Equal("Das ist ein Hinweis, keine ausführbare Maßnahme.", svc.Apply(a.Id, m.First(x => !x.Executable), "admin").Message);
        Assert.Equal("Diese Maßnahme wird nicht hier ausgeführt.", svc.Apply(a.Id, m.First(x => x.Kind == MeasureKind.OpenPage), "admin").Message);
        Assert.Equal("Warnung nicht gefunden.", svc.Apply("A-0", m[0], "admin").Message);

        // A failed Defender start is logged as a Warning and recorded on the alert as
        // fehlgeschlagen followed by the returned text.
        var quick = svc.Apply(a.Id, m.Single(x => x.Kind == MeasureKind.DefenderQuickScan), "admin");
        Assert.False(quick.Ok);
        Assert.Equal(EventLevel.Warning, _log.Recent(1)[0].Level);
        Assert.EndsWith("fehlgeschlagen: Schnellscan konnte nicht gestartet werden.", svc.Alerts[0].Actions.Single());
    }

    /// <summary>
    /// Validate refuses an unknown action, a relative program path, this rule name, an adapter not
    /// in the known list, a restore time of 300 minutes where 5 passes, and an adapter name with a
    /// quote.
    /// </summary>
    [Theory]
    [InlineData("format-disk", "", "Unbekannte Aktion.")]
    [InlineData("firewall-block", "program=relative.exe", "Ungültiger Programmpfad.")]
    [InlineData("firewall-unblock", "rule=SEC-Block-xyz", "Ungültiger Regelname.")]
    [InlineData("net-disable", "adapters=WLAN;restoreMinutes=5", "Adapter unbekannt.")]
    [InlineData("net-disable", "adapters=Ethernet;restoreMinutes=300", "Ungültige Wiederherstell-Zeit.")]
    [InlineData("net-enable", "adapters=Eth'0", "Ungültiger Adaptername.")]
    public void ElevatedActions_ValidateRefuses(string action, string args, string message) =>
        Assert.Equal(message, ElevatedActions.Validate(Request(action, args), () => ["Ethernet"]));

    /// <summary>
    /// Args are split at ; into pairs, each at its first =, so a value may itself hold =; empty
    /// args give an empty dictionary.
    /// </summary>
    private static ElevatedRequest Request(string action, string args) => new(action,
        args.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p[1]));

    [Fact]
    public void ElevatedActions_TimedNetworkCut_AnswersAtOnce_ThenEnablesAgain()
    {
        // calls keeps the last argument of each command run plus a marker for each sleep, which
        // records the order of the steps.
        var calls = new List<string>();
        ElevatedResult? interim = null;
        // run answers exit code 0 with no output, and Ethernet is the only known adapter.
        var r = ElevatedActions.Execute(Request("net-disable", "adapters=Ethernet;restoreMinutes=5"),
            run: (exe, args) => { calls.Add(args[^1]); return (0, ""); }, adapters: () => ["Ethernet"],
            interim: x => interim = x, sleep: _ => calls.Add("sleep"));
        // Disable stops on error, while the later enable goes on silently.
        Assert.Equal(["Disable-NetAdapter -Name 'Ethernet' -Confirm:$false -ErrorAction Stop", "sleep",
            "Enable-NetAdapter -Name 'Ethernet' -Confirm:$false -ErrorAction SilentlyContinue"], calls);
        // interim carries the message about the cut and its planned end, and r the message after
        // the adapter is back.
        Assert.Equal("1 Netzwerkadapter deaktiviert; sie werden nach 5 Minuten automatisch wieder aktiviert.", interim!.Message);
        Assert.Equal("Netzwerk war 5 Minuten getrennt und ist wieder aktiv.", r.Message);
    }

    [Fact]
    public void FileProbe_SignatureCheck_DoublesEveryPowerShellQuoteInThePath()
    {
        // Runs only off Windows, because the pwsh written below is a POSIX shell script.
        if (OperatingSystem.IsWindows()) return;
        // A stand-in pwsh first on PATH writes down the script it is handed and fails, as a missing one does.
        var bin = Directory.CreateDirectory(_t["bin"]).FullName;
        // The script appends its sixth argument to the scripts file and exits 1; the read below
        // decodes that argument as Base64 of UTF-16LE text, the form PowerShell's -EncodedCommand
        // takes.
        File.WriteAllText(_t["bin/pwsh"], $"#!/bin/sh\necho \"$6\" >> '{_t["scripts"]}'\nexit 1\n");
        // Read and execute rights for the owner are enough for the shell to run it.
        File.SetUnixFileMode(_t["bin/pwsh"], UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending bin puts this pwsh ahead of any other; finally restores PATH for the facts
        // that follow.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        // The file name holds a right, a low-9 and a left typographic single quote, which
        // PowerShell also treats as single quotes.
        try { new LocalFileProbe().Facts(_t.Write("Peter’s ‚Setup‘ v2.exe", "MZ")); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // Each of these quotes must appear doubled inside the -LiteralPath quotes: ’ as ’’, ‚ as
        // ‚‚ and ‘ as ‘‘.
        Assert.Contains(File.ReadLines(_t["scripts"]).Select(l => System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(l))),
            s => s.Contains("-LiteralPath '" + _t["Peter’’s ‚‚Setup‘‘ v2.exe"] + "' "));
    }

    [Fact]
    public async Task WindowsOnlyHelpers_OffWindows_AnswerUnavailable()
    {
        // Runs only off Windows, where each helper must answer without acting.
        if (OperatingSystem.IsWindows()) return;
        var runner = new SelfElevatingRunner();
        Assert.False(runner.IsElevated);
        // A Windows-only action gets the platform message, and an unknown action gets the same
        // message Validate gives.
        Assert.Equal("Nur unter Windows verfügbar.", runner.Run(Request("vss-create", "")).Message);
        Assert.Equal("Unbekannte Aktion.", runner.Run(Request("format-disk", "")).Message);
        // Hardening finds nothing fixable in an empty report and knows no fix for FW.
        Assert.Empty(Hardening.Fixable(new SecManager.Core.Compliance.ComplianceReport(T0, "Standard", [])));
        Assert.Equal("Keine sichere Korrektur bekannt.", Hardening.Fix("FW").Message);
        // The engine's Defender scan reports Unavailable, and the autostart collector returns no
        // items.
        Assert.Equal(SecManager.Core.Engine.DefenderOutcome.Unavailable, (await SecManager.Core.Engine.DefenderBridge.ScanAsync(_t.Write("a.txt", "x"))).Outcome);
        Assert.Empty(new SecManager.Core.Integrity.AutostartCollector().Collect(CancellationToken.None).Items);
    }
}
