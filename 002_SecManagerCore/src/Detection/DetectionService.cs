/*
 * Turns recent log events into attack alerts, keeps them in a list stored as JSON in the data
 * directory, and offers and runs confirmable countermeasures for them. A timer calls RunOnce.
 * RunOnce can poll Defender through the bridge, write telemetry-rule hits into the event log and
 * run the persistence probe. It then lets AttackDetector analyze the last 500 log entries and
 * merges the candidates into the stored alerts. Outside the constructor, the alert list is only
 * touched under _lock, and Changed fires after a run, a status change or an applied measure.
 * MeasuresFor builds the buttons for an alert, and Apply checks one, runs it, and records the
 * result on the alert and in the event log.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using SecManager.Core.Ai;
using SecManager.Core.Detection;
using SecManager.Core.Events;
using EventLog = SecManager.Core.Events.EventLog;

namespace SecManager.Core.Detection;

/// <summary>
/// Erkennt Angriffe aus den echten Windows-Protokollen, bewertet sie und
/// bietet auf der Warnung passende, bestätigbare Schaltflächen an.
///
/// Die Bewertung kommt aus Windows und den NEMESIS-Daten – ohne KI und ohne
/// Rückfrage bei einem Anbieter.
/// </summary>
public sealed class DetectionService : IDisposable
{
    /// <summary>
    /// Upper bound on stored alerts: after each run the list is cut to the 100 with the latest
    /// LastTime, so older alerts also vanish from the JSON file.
    /// </summary>
    const int MaxAlerts = 100;
    /// <summary>
    /// Read again on every use, so most setting changes apply on the next call. The timer interval
    /// is read only when Start runs.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    private readonly EventLog _events;
    private readonly string _dataDir;
    private readonly string _path;
    private readonly Func<List<TelemetryRecord>> _telemetry;
    private readonly Func<DateTime> _now;
    private readonly Func<string> _defenderScan;
    private readonly Func<Dictionary<string, string>> _persistenceSnapshot;
    private readonly Func<string, string> _defenderFileScan;
    private readonly Func<string> _openDefender;
    private readonly ResponseExecutor _executor;
    private readonly PersistenceProbe _probe;
    private readonly DefenderBridge _bridge;
    private Timer? _timer;
    /// <summary>
    /// 0 or 1 flag switched with Interlocked, so a timer tick and a manual RunOnce never evaluate
    /// at the same time.
    /// </summary>
    private int _running;
    private readonly object _lock = new();
    /// <summary>
    /// Replaced by a new list when trimmed, so readers must take _lock rather than keep a reference
    /// to it.
    /// </summary>
    private List<DetectionAlert> _alerts = [];

    public DetectionService(Func<AppSettings> settings, EventLog events, string dataDir,
        Func<string, string>? scan = null, Func<List<TelemetryRecord>>? telemetry = null, Func<DateTime>? now = null,
        Func<string>? defenderScan = null, Func<Dictionary<string, string>>? persistence = null,
        IDefenderSource? defender = null, Func<string, string>? defenderFileScan = null, Func<string>? openDefender = null)
    {
        _probe = new PersistenceProbe(dataDir, events, persistence);
        _persistenceSnapshot = persistence ?? PersistenceProbe.DefaultSnapshot;
        // A telemetry delegate without a Defender source gives the bridge a NoDefender; with
        // neither, the bridge receives null.
        _bridge = new DefenderBridge(events, dataDir, defender ?? (telemetry is null ? null : new NoDefender()), now);
        _defenderFileScan = defenderFileScan ?? StartDefenderFileScan;
        _openDefender = openDefender ?? OpenDefenderUi;
        _dataDir = dataDir;
        _settings = settings;
        _events = events;
        _path = Path.Combine(dataDir, "detections.json");
        _now = now ?? (() => DateTime.Now);
        // Default window is twice the interval, clamped to 10–120 minutes: interval 3 gives 10
        // minutes, 30 gives 60, 90 gives 120.
        _telemetry = telemetry ?? (() => TelemetryCollector.Read(TimeSpan.FromMinutes(Math.Clamp(settings().Detection.IntervalMinutes * 2, 10, 120)), 50));
        _defenderScan = defenderScan ?? StartDefenderQuickScan;
        // The executor gets fresh default AiSettings and keeps quarantined files under the data
        // directory.
        _executor = new ResponseExecutor(() => new AiSettings(), Path.Combine(dataDir, "quarantine"), scan: scan);
        try
        {
            // A missing file, a JSON null, unreadable content or malformed JSON all start with an
            // empty list, which the next Save then overwrites.
            if (File.Exists(_path))
                _alerts = JsonSerializer.Deserialize<List<DetectionAlert>>(File.ReadAllText(_path), Json) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException) { _alerts = []; }
    }

    /// <summary>Prüft eine Warnung gegen die tatsächliche Lage.</summary>
    public VectorReport AnalyzeVector(string alertId, IFileProbe? probe = null)
    {
        DetectionAlert? alert;
        // Only the lookup is locked; the analysis then runs on the shared alert object outside the
        // lock.
        lock (_lock) alert = _alerts.FirstOrDefault(x => x.Id == alertId);
        if (alert is null)
            return new([], [], [], "Warnung nicht gefunden.");
        // The bridge's recent findings are passed as a delegate, so the analyzer reads them when
        // it needs them.
        return new VectorAnalyzer(_events, _persistenceSnapshot, () => _bridge.Recent, probe).Analyze(alert);
    }

    /// <summary>Was Windows Defender gerade sagt.</summary>
    public DefenderStatus DefenderState => _bridge.Status;

    /// <summary>Ob Defender die erste Reaktion anführt.</summary>
    public bool DefenderLeads =>
        _settings().Detection.DefenderFirst && _bridge.Status.Active;

    /// <summary>
    /// Returns a new list sorted newest first, but the items are the same alert objects that
    /// RunOnce and Apply keep changing.
    /// </summary>
    public IReadOnlyList<DetectionAlert> Alerts
    {
        get { lock (_lock) return _alerts.OrderByDescending(a => a.LastTime).ToList(); }
    }

    /// <summary>Anzahl offener Warnungen.</summary>
    public int OpenCount
    {
        // Only New and Acknowledged alerts at Suspicious or higher are counted; a Notice is a single hint.
        get { lock (_lock) return _alerts.Count(a => a.Status is AlertStatus.New or AlertStatus.Acknowledged && a.Severity >= AlertSeverity.Suspicious); }
    }

    /// <summary>Höchste offene Schwere.</summary>
    public AlertSeverity? WorstOpen
    {
        get
        {
            // The open alerts are copied under the lock, and the maximum is computed afterwards
            // without holding it.
            List<DetectionAlert> open;
            lock (_lock)
                open = _alerts.Where(a => a.Status is AlertStatus.New or AlertStatus.Acknowledged).ToList();
            // Unlike OpenCount, this has no Suspicious filter, so it can return Notice
            // while OpenCount is 0.
            return open.Count == 0 ? null : open.Max(a => a.Severity);
        }
    }

    /// <summary>
    /// Set only at the end of a complete run. It stays unchanged when detection is off, a run is
    /// already active or a run throws.
    /// </summary>
    public DateTime? LastRun { get; private set; }

    /// <summary>
    /// Raised on the calling thread; for timer runs this is a thread-pool thread, so UI subscribers
    /// must switch threads themselves.
    /// </summary>
    public event Action? Changed;

    // ------------------------------------------------------------------
    // Ausführung
    // ------------------------------------------------------------------

    public void Start()
    {
        // Disposing the old timer first lets repeated Start calls replace it instead of leaving
        // two timers firing.
        Stop();
        // Interval clamped to 1–60 minutes and fixed for this timer; a changed setting takes
        // effect only after Start is called again.
        var min = Math.Clamp(_settings().Detection.IntervalMinutes, 1, 60);
        // First run 30 seconds after Start, then once per interval.
        _timer = new Timer(_ =>
        {
            // An exception escaping a thread-pool callback would end the process, so failures are
            // logged as a Warning with only the exception type name.
            try { RunOnce(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _events.Write(SecManager.Core.Events.EventLevel.Warning, AttackDetector.OwnSource, "Prüflauf fehlgeschlagen.", ex.GetType().Name);
            }
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(min));
    }

    /// <summary>
    /// Disposing the timer does not wait for a callback already in progress; such a run still
    /// finishes and may save.
    /// </summary>
    public void Stop() { _timer?.Dispose(); _timer = null; }
    public void Dispose() => Stop();

    /// <summary>Ein Prüflauf. Gibt neue oder höher eskalierte Warnungen zurück.</summary>
    public List<DetectionAlert> RunOnce()
    {
        // One settings snapshot is used for the whole run, so all steps see the same switches.
        var s = _settings().Detection;
        var fresh = new List<DetectionAlert>();
        // A disabled run touches nothing: no alert changes, no save, no LastRun and no Changed.
        if (!s.Enabled) return fresh;
        // Exchange returns the old value; 1 means another run is active, so this call returns
        // empty at once. The finally block resets the flag.
        if (Interlocked.Exchange(ref _running, 1) == 1) return fresh;
        try
        {
            // 1) Was Defender entdeckt hat – hier steht die eigentliche
            //    Gefahreneinschätzung. Die NEMESIS-Engine ergänzt nur.
            if (s.DefenderFirst)
            {
                // A failed Defender poll is logged as Info, and the run continues with the
                // remaining steps.
                try { _bridge.Poll(); }
                catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                {
                    _events.Write(SecManager.Core.Events.EventLevel.Info, AttackDetector.OwnSource,
                        "Defender-Zustand konnte nicht gelesen werden.", ex.GetType().Name);
                }
            }

            // 2) Telemetrieregeln aus den Windows-Protokollen. Ergebnisse,
            //    die Defender bereits selbst gemeldet hat, werden nicht doppelt eingetragen.
            if (s.ReadWindowsLogs)
            {
                try
                {
                    // Event ids from the last 500 log entries. Add returns false for any id
                    // already present, so a hit already logged, or repeated within this batch, is
                    // written only once.
                    var have = _events.Recent(500).Select(e => e.EventId).ToHashSet();
                    // When Defender leads and its state is known, rule hits with that Defender
                    // message prefix are skipped, because the bridge reports those findings
                    // itself.
                    var defenderRuns = s.DefenderFirst && _bridge.Status.Known;
                    foreach (var hit in TelemetryRules.Evaluate(_telemetry()))
                    {
                        if (defenderRuns && hit.Message.StartsWith("Defender hat Schadsoftware gemeldet"))
                            continue;
                        if (have.Add(hit.EventId))
                            _events.Write(hit.Level, hit.Source, hit.Message, hit.Detail, hit.EventId);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failure reading the Windows logs is logged as Info, and the run goes on to
                    // the persistence check and the analysis.
                    _events.Write(SecManager.Core.Events.EventLevel.Info, AttackDetector.OwnSource,
                        "Windows-Protokolle konnten nicht gelesen werden.", ex.GetType().Name);
                }
            }

            // 3) Autostarteinträge beobachten (für den Angriffsweg Registry).
            //    Veränderungen kommen als Windows-Ereignis und fließen an der
            //    nächsten Stelle in die Warnung ein.
            if (s.CheckPersistence)
            {
                // Changes the probe finds end up in the event log, where the analysis below reads
                // them.
                try { _probe.Run(); }
                catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                {
                    _events.Write(SecManager.Core.Events.EventLevel.Info, AttackDetector.OwnSource, "Autostart-Beobachtung fehlgeschlagen.", ex.GetType().Name);
                }
            }

            // One timestamp serves the 24-hour window, the decay check and LastRun, so all three
            // agree within a run.
            var now = _now();
            // The analysis runs after steps 1–3, so it sees their new log entries among the last
            // 500, limited to the past 24 hours.
            var candidates = AttackDetector.Analyze(_events.Recent(500), s.Sensitivity, now.AddHours(-24));

            lock (_lock)
            {
                // Ids of alerts confirmed in this run; alerts not in this set become candidates
                // for decay below.
                var matched = new HashSet<string>();
                foreach (var c in candidates)
                {
                    // Vorhandene Warnung mit gleicher Kennung ODER mit
                    // überlappenden Beweisen (erkennungsunabhängig). So bleibt
                    // die Kontinuität, wenn sich der Schlüssel ändert.
                    var related = _alerts
                        .Where(x => x.Id == c.Id || x.EvidenceIds.Intersect(c.EvidenceIds).Any())
                        .OrderBy(x => x.FirstTime).ToList();
                    // The oldest related alert by FirstTime survives, which keeps its Id stable
                    // when the candidate's Id changes. Example: stored A (08:00) and B (09:00)
                    // both share evidence with candidate C, so A is kept, and B is resolved with
                    // its evidence merged into A.
                    var existing = related.FirstOrDefault();
                    var wasNew = existing is null;
                    // A new alert takes the candidate's Id and FirstTime; later runs never change
                    // FirstTime.
                    existing ??= new DetectionAlert { Id = c.Id, FirstTime = c.FirstTime };
                    if (wasNew) _alerts.Add(existing);
                    // Ältestes Fingerprint als Referenz nehmen, andere verlinken.
                    foreach (var dup in related.Skip(1))
                    {
                        // Merged duplicates stay in the list as Resolved until trimming drops
                        // them.
                        dup.Status = AlertStatus.Resolved;
                        existing.EvidenceIds = existing.EvidenceIds.Union(dup.EvidenceIds).ToList();
                    }
                    matched.Add(existing.Id);

                    // Compared before Severity is overwritten; a brand-new alert never counts as
                    // raised. Severity follows the candidate, so it can also fall.
                    var raised = !wasNew && c.Severity > existing.Severity;
                    existing.LastTime = c.LastTime;
                    existing.Severity = c.Severity;
                    existing.Score = c.Score;
                    existing.Title = c.Title;
                    existing.Summary = c.Summary;
                    existing.Reasons = [.. c.Reasons];
                    // Evidence ids only accumulate across runs, while reasons and evidence texts
                    // are replaced by the latest candidate's.
                    existing.EvidenceIds = [.. existing.EvidenceIds.Union(c.EvidenceIds)];
                    existing.EvidenceTexts = [.. c.EvidenceTexts];
                    // Only Acknowledged or Resolved alerts are reopened on a rise in severity;
                    // Dismissed and Handled keep their status.
                    if (raised && existing.Status is AlertStatus.Acknowledged or AlertStatus.Resolved)
                        existing.Status = AlertStatus.New; // eskaliert nach einer Behebung

                    // Dismissed alerts are still updated above but never reported again.
                    if (existing.Status == AlertStatus.Dismissed) continue;
                    if (existing.Severity < AlertSeverity.Suspicious) continue;
                    // NotifiedSeverity is a high-water mark, so each alert is reported once per
                    // level. Example: reported at Suspicious, then Critical is reported; if it
                    // drops to Suspicious and rises to Critical again, there is no new report.
                    if (existing.Severity > existing.NotifiedSeverity)
                    {
                        existing.NotifiedSeverity = existing.Severity;
                        fresh.Add(existing);
                    }
                }

                // Warnungen, deren Befund nicht mehr besteht, klingen ab.
                foreach (var a in _alerts.Where(x => !matched.Contains(x.Id) && x.Status is AlertStatus.New or AlertStatus.Acknowledged && now - x.LastTime > TimeSpan.FromHours(24)))
                    a.Status = AlertStatus.Resolved;

                // Nur die neuesten Warnungen behalten.
                if (_alerts.Count > MaxAlerts)
                    _alerts = _alerts.OrderByDescending(a => a.LastTime).Take(MaxAlerts).ToList();
                // Saved while holding the lock, so the file matches the list. Save swallows
                // IOException, so the list in memory survives a failed write, and the next Save
                // writes it again.
                Save();
            }

            // Bedeutsames ins Protokoll, damit es im Ablauf steht.
            foreach (var a in fresh)
            {
                // Critical and above go to the log as Alert, everything else as Warning.
                _events.Write(a.Severity >= AlertSeverity.Critical ? SecManager.Core.Events.EventLevel.Alert : SecManager.Core.Events.EventLevel.Warning,
                    AttackDetector.OwnSource,
                    $"Angriffserkennung ({SeverityName(a.Severity)}): {a.Title}",
                    a.Summary,
                    "D-" + a.Id[2..] + "-" + ((int)a.Severity));
            }

            LastRun = now;
            // Raised after the lock is released, so handlers can read Alerts without blocking on
            // this run.
            Changed?.Invoke();
            return fresh;
        }
        finally { Interlocked.Exchange(ref _running, 0); }
    }

    /// <summary>
    /// Undefined values, such as the never-notified -1, are named "kritisch".
    /// </summary>
    public static string SeverityName(AlertSeverity s) => s switch
    {
        AlertSeverity.Notice => "Hinweis",
        AlertSeverity.Suspicious => "niedrig",
        AlertSeverity.Critical => "mittel",
        AlertSeverity.Intrusion => "hoch",
        _ => "kritisch",
    };

    /// <summary>
    /// An unknown id changes and saves nothing, but Changed still fires. A status set here can be
    /// reopened by RunOnce if the alert's severity later rises.
    /// </summary>
    public void SetStatus(string id, AlertStatus status)
    {
        lock (_lock)
        {
            // The caller's status is applied as given; no transition between statuses is refused.
            var a = _alerts.FirstOrDefault(x => x.Id == id);
            if (a is not null) { a.Status = status; Save(); }
        }
        Changed?.Invoke();
    }

    // ------------------------------------------------------------------
    // Gegenmaßnahmen
    // ------------------------------------------------------------------

    /// <summary>Bestätigbare Gegenmaßnahmen zu einer Warnung.</summary>
    public List<Measure> MeasuresFor(DetectionAlert alert)
    {
        // At most five distinct paths, compared case-insensitively, are taken from the evidence
        // texts, with the program's own files left out. Per-path entries come first, then the
        // general ones.
        var list = new List<Measure>();
        var paths = alert.EvidenceTexts.SelectMany(AttackDetector.ExtractPaths)
            .Where(p => !ResponseExecutor.IsSelf(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToList();

        // Read once, so every per-path entry in one list is based on the same Defender decision.
        var defender = DefenderLeads;

        foreach (var p in paths)
        {
            // Files in the system area get only a hint and no file actions.
            if (ResponseExecutor.IsProtected(p))
            {
                list.Add(new(MeasureKind.Advice,
                    "„" + Path.GetFileName(p) + "“ liegt im Systembereich",
                    "Diese Datei wird nicht automatisch angefasst. Bitte nur mit Fachwissen prüfen oder löschen.", p, false));
                continue;
            }

            // Defender's own findings are only consulted when Defender leads. A file it already
            // handled gets a hint instead of scan, quarantine or terminate entries, even if the
            // file still exists.
            var handled = defender ? _bridge.For(p).FirstOrDefault(d => d.Handled) : null;
            if (handled is not null)
                list.Add(new(MeasureKind.Advice,
                    $"Defender hat „{Path.GetFileName(p)}“ bereits behandelt ({handled.Outcome})",
                    "Bedrohung: " + handled.ThreatName + ". Die Datei muss nicht mehr verschoben werden. Prüfen Sie unter „Angriffsweg“, ob Spuren (Autostart, Aufgaben) zurückgeblieben sind.", p, false));
            else if (File.Exists(p))
            {
                // When Defender leads, its file scan is listed before the NEMESIS scan, and the
                // NEMESIS scan's label reads as a second opinion.
                if (defender)
                    list.Add(new(MeasureKind.DefenderFileScan,
                        "Von Defender prüfen lassen (empfohlen): " + Path.GetFileName(p),
                        "Startet eine gezielte Prüfung dieser Datei durch Microsoft Defender. Defender hat Vortritt und kann sie blockieren oder entfernen.", p));
                list.Add(new(MeasureKind.ScanFile,
                    defender ? "Zusätzlich mit NEMESIS Engine prüfen (zweite Meinung): " + Path.GetFileName(p)
                             : "Datei prüfen: " + Path.GetFileName(p),
                    "Prüft die Datei mit der NEMESIS Engine. Es wird nichts verändert.", p));
                list.Add(new(MeasureKind.Quarantine,
                    "In Quarantäne verschieben: " + Path.GetFileName(p),
                    "Verschiebt die Datei in einen gesperrten Ordner. Sie wird nicht gelöscht und lässt sich wiederherstellen." + (defender ? " Besser zuerst Defender prüfen lassen." : ""), p));
                // Terminate is offered only for paths ending in .exe, in any letter case.
                if (p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    list.Add(new(MeasureKind.Terminate,
                        "Laufendes Programm beenden: " + Path.GetFileName(p),
                        "Beendet alle laufenden Prozesse dieser Programmdatei (höchstens 5). Ungespeicherte Daten darin gehen verloren.", p));
            }
        }

        // Shown only when Defender is known, its real-time protection is off and its service is
        // enabled.
        if (_settings().Detection.DefenderFirst && _bridge.Status.Known && !_bridge.Status.RealTime && _bridge.Status.ServiceEnabled)
            list.Add(new(MeasureKind.Advice, "Defender-Echtzeitschutz einschalten",
                "Der Echtzeitschutz von Microsoft Defender ist aus. Schalten Sie ihn in der Windows-Sicherheit unter „Viren- und Bedrohungsschutz“ wieder ein.", null, false));

        // The Windows Security shortcut is offered only when Defender leads and its state is
        // known.
        if (_settings().Detection.DefenderFirst && _bridge.Status.Known)
            list.Add(new(MeasureKind.OpenDefender, "Windows-Sicherheit öffnen (Schutzverlauf)",
                "Öffnet die Windows-Sicherheit, um Funde und Aktionen von Defender zu sehen.", null, true));

        // Quarantäne lässt sich rückgängig machen.
        foreach (var token in alert.QuarantineTokens)
            list.Add(new(MeasureKind.Undo, "Quarantäne rückgängig machen",
                "Stellt die verschobene Datei am ursprünglichen Ort wieder her.", token));

        // Offered for every alert, whatever Defender's state.
        list.Add(new(MeasureKind.DefenderQuickScan, "Windows-Schnellscan starten",
            "Startet einen Schnellscan mit Microsoft Defender (läuft im Hintergrund, kann einige Minuten dauern).", null, true));

        // OpenPage targets are page names, not file paths.
        list.Add(new(MeasureKind.OpenPage, "Integrität prüfen",
            "Öffnet die Integritätsprüfung, um Änderungen am System zu sehen.", "Integrität"));

        list.Add(new(MeasureKind.OpenPage, "Ereignisse ansehen",
            "Öffnet das Ereignisprotokoll mit allen Einzelheiten.", "Ereignisse"));

        // Datensicherung: wichtige Empfehlung, nie automatisch.
        if (alert.Reasons.Any(r => r.Contains("Verschlüsselung")))
            list.Add(new(MeasureKind.Advice, "Sofort: Netzwerk trennen",
                "Ziehen Sie das Netzwerkkabel bzw. schalten Sie WLAN aus, damit sich nichts weiter ausbreitet. Schalten Sie den Rechner nicht aus, wenn Sie Hilfe holen können. Nutzen Sie Ihre Sicherung; zahlen Sie keine Lösegelder ohne Beratung.", null, false));
        // Plain substring matches on the reason texts decide which advice entries appear.
        if (alert.Reasons.Any(r => r.Contains("Konto") || r.Contains("Zugangsdaten")))
            list.Add(new(MeasureKind.Advice, "Passwörter ändern",
                "Ändern Sie wichtige Passwörter von einem anderen, sauberen Gerät aus.", null, false));

        return list;
    }

    /// <summary>Führt eine Gegenmaßnahme aus und protokolliert das Ergebnis.</summary>
    public ExecResult Apply(string alertId, Measure m, string user, bool dryRun = false)
    {
        DetectionAlert? alert;
        // The alert is looked up under the lock; the measure itself is later run outside it.
        lock (_lock) alert = _alerts.FirstOrDefault(x => x.Id == alertId);
        if (alert is null) return new(false, "Warnung nicht gefunden.", null);
        // Rejected before any work, even in a dry run.
        if (!m.Executable) return new(false, "Das ist ein Hinweis, keine ausführbare Maßnahme.", null);

        ExecResult result;
        switch (m.Kind)
        {
            case MeasureKind.ScanFile:
            case MeasureKind.Quarantine:
            case MeasureKind.Terminate:
                // Every kind other than ScanFile and Quarantine maps to TerminateProcess; only
                // Terminate reaches that arm here.
                var type = m.Kind switch
                {
                    MeasureKind.ScanFile => ActionType.ScanFile,
                    MeasureKind.Quarantine => ActionType.QuarantineFile,
                    _ => ActionType.TerminateProcess,
                };
                // A missing target is passed as an empty string, and the alert's evidence texts
                // are handed to the executor together with the action.
                result = _executor.Execute(new ProposedAction(type, m.Target ?? "", m.Label),
                    Decision.UserConfirm, dryRun, user, alert.EvidenceTexts);
                break;

            case MeasureKind.DefenderFileScan:
                // The target must be a rooted path that occurs, case-insensitively, inside some
                // evidence text, and the file must still exist. A relative name or a path seen in
                // no event is refused before anything starts.
                var t = m.Target ?? "";
                // Nur echte Dateien – keine Prüfung fremder Pfade.
                if (!Path.IsPathRooted(t) || !alert.EvidenceTexts.Any(x => x.Contains(t, StringComparison.OrdinalIgnoreCase)))
                    result = new(false, "Ziel kommt in den beobachteten Ereignissen nicht vor.", null);
                else if (!File.Exists(t))
                    result = new(false, "Datei existiert nicht (mehr).", null);
                else result = dryRun
                    ? new(true, "Testlauf: Defender würde die Datei prüfen.", null)
                    : Started(_defenderFileScan(t));
                break;

            case MeasureKind.OpenDefender:
                result = dryRun ? new(true, "Testlauf: Windows-Sicherheit würde geöffnet.", null)
                                : Started(_openDefender());
                break;

            case MeasureKind.DefenderQuickScan:
                result = dryRun ? new(true, "Testlauf: Der Schnellscan würde gestartet.", null)
                                : Started(_defenderScan());
                break;

            // The target of an Undo measure is a rollback token stored by an earlier successful
            // quarantine.
            case MeasureKind.Undo:
                result = dryRun ? new(true, "Testlauf: Die Datei würde wiederhergestellt.", null)
                                : _executor.Rollback(m.Target ?? "");
                break;

            default:
                // OpenPage and any other kind return here, with no entry on the alert, no log line
                // and no Changed.
                return new(false, "Diese Maßnahme wird nicht hier ausgeführt.", null);
        }

        // A dry run records nothing: no action line, no save, no event and no Changed.
        if (dryRun) return result; // ein Testlauf bleibt ohne Folgen

        lock (_lock)
        {
            // Failed attempts are recorded as well, with the injected clock's time and the acting
            // user.
            alert.Actions.Add($"{_now():dd.MM.yyyy HH:mm} {user}: {m.Label} – {(result.Ok ? "ok" : "fehlgeschlagen")}: {result.Message}");
            // A token is kept only for a successful quarantine that returned one. A successful
            // undo removes the token it used, so its button no longer appears.
            if (result.Ok && m.Kind == MeasureKind.Quarantine && result.RollbackToken is not null)
                alert.QuarantineTokens.Add(result.RollbackToken);
            if (result.Ok && m.Kind == MeasureKind.Undo)
                alert.QuarantineTokens.Remove(m.Target ?? "");
            // Only a successful quarantine or terminate marks the alert Handled; scans and undo
            // leave its status unchanged.
            if (result.Ok && m.Kind is MeasureKind.Quarantine or MeasureKind.Terminate)
                alert.Status = AlertStatus.Handled;
            Save();
        }
        // The event is written after the lock is released, and its level follows the result: Info
        // on success, Warning on failure.
        _events.Write(result.Ok ? SecManager.Core.Events.EventLevel.Info : SecManager.Core.Events.EventLevel.Warning,
            AttackDetector.OwnSource, "Gegenmaßnahme: " + m.Label, result.Message);
        Changed?.Invoke();
        return result;
    }


    /// <summary>Die Startfunktionen melden per Text; „konnte nicht …“ heißt, es ist nichts gestartet.</summary>
    static ExecResult Started(string message) => new(!message.Contains("konnte nicht"), message, null);

    /// <summary>Startet eine gezielte Datei-Prüfung mit Defender.</summary>
    static string StartDefenderFileScan(string path)
    {
        try
        {
            // Der Pfad wird über eine Umgebungsvariable übergeben und nie in den Befehl eingesetzt.
            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = false,
            };
            // The PowerShell command reads the path from this variable, so the path text is never
            // parsed as PowerShell syntax.
            psi.Environment["SCAN_TARGET_PATH"] = path;
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-Command");
            psi.ArgumentList.Add("Start-MpScan -ScanType CustomScan -ScanPath $env:SCAN_TARGET_PATH");
            // The process handle is released at once without waiting, so success here only means
            // PowerShell started, not that the scan ran.
            Process.Start(psi)?.Dispose();
            return "Defender prüft die Datei. Das Ergebnis steht in der Windows-Sicherheit (Schutzverlauf) und erscheint hier beim nächsten Prüflauf.";
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // This text contains "konnte nicht", which Started turns into a failed result.
            return "Defender-Prüfung konnte nicht gestartet werden.";
        }
    }

    /// <summary>Öffnet die Windows-Sicherheit beim Schutzverlauf.</summary>
    static string OpenDefenderUi()
    {
        try
        {
            // A windowsdefender: URI can only be opened by the shell, which needs UseShellExecute.
            var psi = new ProcessStartInfo("windowsdefender://threat") { UseShellExecute = true };
            Process.Start(psi)?.Dispose();
            return "Windows-Sicherheit geöffnet.";
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Contains "konnte nicht", so Started reports the call as failed.
            return "Windows-Sicherheit konnte nicht geöffnet werden.";
        }
    }

    /// <summary>Startet einen Windows-Defender-Schnellscan im Hintergrund.</summary>
    static string StartDefenderQuickScan()
    {
        try
        {
            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false, CreateNoWindow = true,
            };
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-Command");
            // The command takes no input, so nothing from an alert reaches it.
            psi.ArgumentList.Add("Start-MpScan -ScanType QuickScan");
            Process.Start(psi)?.Dispose();
            return "Schnellscan gestartet. Das Ergebnis zeigt die Windows-Sicherheit.";
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Contains "konnte nicht", so Started reports that nothing was started.
            return "Schnellscan konnte nicht gestartet werden.";
        }
    }

    private void Save()
    {
        // The directory is recreated in case it was removed. Only IOException is swallowed; any
        // other exception, for example UnauthorizedAccessException, reaches the caller.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_path)!); File.WriteAllText(_path, JsonSerializer.Serialize(_alerts, Json)); }
        catch (IOException) { }
    }

    /// <summary>
    /// Writes enums by name and indents the output; the constructor reads the file back with these
    /// same options.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
