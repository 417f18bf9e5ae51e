/*
 * Runs a periodic, self-acting security cycle. A timer calls Tick, and Tick works through these
 * steps in order: signature updates, a daily quick scan, quarantine of signature hits, staged
 * responses to open high-severity alerts, policy hardening and backup refresh, all through the
 * AutopilotHost. Effective decides for each cycle whether nothing happens, whether actions are
 * only logged as "would be done", or whether they run. Each step goes through Act and Record,
 * which apply the hourly cap, per-target cooldowns and protected-path checks, and persist a
 * decision log of at most 300 entries to autopilot.json. Undo reverses a logged action from its
 * stored kind and data; _lock guards the log, the cooldowns and the action timestamps.
 */
using System.Text.Json;
using SecManager.Core.Ai;
using SecManager.Core.Compliance;
using SecManager.Core.Detection;
using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Response;

namespace SecManager.Core.Autopilot;

/// <summary>Der freigegebene Selbstlauf.</summary>
public sealed class AutopilotService : IDisposable
{
    /// <summary>
    /// Source name on every event this class writes.
    /// </summary>
    public const string Source = "Autopilot";

    /// <summary>
    /// Settings are read through the delegate on every access, so Cfg reflects values saved
    /// elsewhere without rebuilding the service.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    private readonly EventLog _events;
    private readonly AutopilotHost _host;
    /// <summary>
    /// Clock for every throttle and cooldown comparison; a caller can supply its own, and it
    /// defaults to local time.
    /// </summary>
    private readonly Func<DateTime> _now;
    private readonly string _file;
    private readonly object _lock = new();
    /// <summary>
    /// Gate with a single slot. Tick takes it with zero wait, so an overlapping timer callback
    /// returns 0 instead of queuing behind a long cycle.
    /// </summary>
    private readonly SemaphoreSlim _tickGate = new(1, 1);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Newest-first trimming replaces the whole list, so readers take copies under _lock instead of
    /// holding a reference.
    /// </summary>
    private List<AutopilotDecision> _log = [];
    /// <summary>
    /// Keys are a prefix plus "|" plus target ("q|", "p|", "b|", "h|", "i|", "n|" for network
    /// isolation). Undo finds entries by their "|"+target suffix.
    /// </summary>
    private readonly Dictionary<string, DateTime> _cooldown = [];
    /// <summary>
    /// Times of successful limited actions. Entries are never removed; ActionsLastHour simply stops
    /// counting those older than one hour.
    /// </summary>
    private readonly List<DateTime> _actions = [];
    private System.Threading.Timer? _timer;
    /// <summary>
    /// These per-step throttles live only in memory; MinValue makes every step eligible in the
    /// first cycle after construction.
    /// </summary>
    private DateTime _lastUpdateTry = DateTime.MinValue;
    private DateTime _lastScan = DateTime.MinValue;
    private DateTime _lastBackupTry = DateTime.MinValue;
    private DateTime _lastHardenTry = DateTime.MinValue;

    public event Action? Changed;
    public DateTime? LastCycle { get; private set; }
    public string StatusText { get; private set; } = "";

    /// <summary>Freigabeschlüssel: ohne aktive Lizenz arbeitet der Selbstlauf nie.</summary>
    public Func<bool> Licensed { get; set; } = () => true;

    /// <summary>
    /// Loads the earlier decision log when the file exists. An unreadable or malformed file, or a
    /// JSON null, yields an empty log instead of a failed construction.
    /// </summary>
    public AutopilotService(Func<AppSettings> settings, EventLog events, string dataDir, AutopilotHost host,
        Func<DateTime>? now = null)
    {
        _settings = settings;
        _events = events;
        _host = host;
        _now = now ?? (() => DateTime.Now);
        _file = Path.Combine(dataDir, "autopilot.json");
        try
        {
            if (File.Exists(_file))
                _log = JsonSerializer.Deserialize<List<AutopilotDecision>>(File.ReadAllText(_file)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException) { _log = []; }
    }

    public AutopilotSettings Cfg => _settings().Autopilot;

    public IReadOnlyList<AutopilotDecision> Decisions
    {
        // Returns a sorted copy, so callers can enumerate it while Record or Undo change _log.
        get { lock (_lock) return _log.OrderByDescending(d => d.Time).ToList(); }
    }

    /// <summary>Maßnahmen in der laufenden Stunde – für die Obergrenze und die Anzeige.</summary>
    public int ActionsLastHour
    {
        // Example: actions at 10:05 and 10:50 with the clock at 11:10; only 10:50 is under an hour
        // old, so the result is 1.
        get { lock (_lock) return _actions.Count(t => _now() - t < TimeSpan.FromHours(1)); }
    }

    /// <summary>Wirksame Betriebsart: ohne Lizenz oder wegen Pause immer „Aus“.</summary>
    public AutopilotMode Effective
    {
        get
        {
            // Checks run in a fixed order: Off or unlicensed wins, then an active pause, then
            // Active without consent drops to Observe. Example: Active with consent, paused until
            // 14:00, clock at 13:30 gives Off; from 14:00 it gives Active.
            var c = Cfg;
            if (c.Mode == AutopilotMode.Off || !Licensed()) return AutopilotMode.Off;
            if (c.PausedUntil is { } until && _now() < until) return AutopilotMode.Off;
            // „Eingreifen“ braucht Zustimmung; ohne sie bleibt es beim Beobachten.
            if (c.Mode == AutopilotMode.Active && c.ConsentAt is null) return AutopilotMode.Observe;
            return c.Mode;
        }
    }

    /// <summary>
    /// Replaces any running timer. The period is read once here, so a changed IntervalMinutes only
    /// applies after Restart; values below 1 become one minute.
    /// </summary>
    public void Start()
    {
        _timer?.Dispose();
        // Die erste Prüfung erst nach 30 Sekunden – so blockiert sie nicht den Start.
        _timer = new System.Threading.Timer(
            _ =>
            {
                // The callback blocks on Tick. Failures other than out-of-memory become a warning
                // event, so the timer keeps firing.
                try { Tick().GetAwaiter().GetResult(); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                { _events.Write(EventLevel.Warning, Source, "Autopilot-Zyklus fehlgeschlagen.", ex.Message); }
            },
            null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(Math.Max(1, Cfg.IntervalMinutes)));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Stop();

    /// <summary>Liest die Einstellungen neu und richtet den Zeitplan danach aus.</summary>
    public void Restart()
    {
        Stop();
        // Only the configured mode is checked here; license, pause and consent are evaluated per
        // cycle by Effective.
        if (Cfg.Mode != AutopilotMode.Off) Start();
    }

    public void Pause(TimeSpan span)
    {
        // The pause is written into the shared settings and saved, so it persists across restarts;
        // Effective reports Off until that time passes.
        Cfg.PausedUntil = _now() + span;
        _settings().Save();
        _events.Write(EventLevel.Info, Source, $"Autopilot pausiert bis {Cfg.PausedUntil:HH:mm}.");
        Changed?.Invoke();
    }

    /// <summary>
    /// Ein Prüfzyklus. Gibt die Zahl der ausgeführten Maßnahmen zurück (0 im Beobachtungsmodus).
    /// </summary>
    public async Task<int> Tick()
    {
        // Nie zwei Zyklen zugleich: ein langer Scan darf den nächsten nicht starten.
        if (!await _tickGate.WaitAsync(0)) return 0;
        // Releasing in finally keeps one throwing cycle from blocking every later one.
        try { return await TickCore(); } finally { _tickGate.Release(); }
    }

    private async Task<int> TickCore()
    {
        var mode = Effective;
        // Set even when nothing runs, so it always shows the last tick.
        LastCycle = _now();
        if (mode == AutopilotMode.Off)
        {
            // A configured Off shows "Aus"; any other reason for an effective Off, such as a pause
            // or a missing license, shows "Pausiert".
            StatusText = Cfg.Mode == AutopilotMode.Off ? "Aus" : "Pausiert";
            Changed?.Invoke();
            return 0;
        }

        var c = Cfg;
        var did = 0;
        // In Observe each step only records what it would do, and host actions are not run.
        var dry = mode == AutopilotMode.Observe;
        StatusText = dry ? "Beobachtet (führt nichts aus)" : "Aktiv";

        // 1) Signaturen aktualisieren, wenn sie veraltet oder gar nicht vorhanden sind.
        if (c.KeepSignatures && _now() - _lastUpdateTry > TimeSpan.FromHours(6))
        {
            // Checked at most every six hours. An update runs when signatures are missing or older
            // than two days; at two days and one hour the update runs.
            var newest = _host.SignaturesNewest();
            if (newest is null || _now() - newest.Value > TimeSpan.FromDays(2))
            {
                // The attempt time is stored before the update, also in Observe, so a failing
                // update is retried only after six hours.
                _lastUpdateTry = _now();
                if (await Act("signaturen", "Signaturen aktualisieren", "SECCAV",
                    "Die Signaturen sind veraltet oder fehlen.", dry, limited: false,
                    async () => (await _host.UpdateSignatures()
                        ? new ExecResult(true, "Signaturen aktualisiert.")
                        : new ExecResult(false, "Aktualisierung nicht möglich (siehe Ereignisse)."), null, null))) did++;
            }
        }

        // 2) Einmal am Tag nachsehen – nur auf Orten, die das Programm schon kennt.
        var found = new List<FileVerdict>();
        if (c.DailyScan && _now() - _lastScan > TimeSpan.FromHours(24))
        {
            // Stored before scanning, so the scan is due once per 24 hours even in Observe. There
            // found stays empty, so the quarantine step does nothing.
            _lastScan = _now();
            if (dry)
                Record("schnellpruefung", "Schnellprüfung (Downloads, Desktop)", "-",
                    "Tägliche Prüfung fällig.", "Beobachten", "würde ausgeführt", true);
            else
            {
                found.AddRange(_host.QuickScan());
                Record("schnellpruefung", "Schnellprüfung (Downloads, Desktop)", "-",
                    $"Tägliche Prüfung: {found.Count} Fund(e).", "Aktiv",
                    found.Count == 0 ? "keine Funde" : $"{found.Count} Fund(e)", true);
            }
        }

        // 3) Eindeutige Schädlinge (Signaturtreffer) in die Quarantäne.
        if (c.QuarantineMalware)
            foreach (var f in found.Where(f => f.Verdict == Verdict.Malicious))
            {
                // Only the text before the first '!' is quarantined; for "a.zip!b.exe" that is
                // "a.zip".
                var path = f.Path.Split('!')[0];
                // The kind "quarantine" makes Act take the undo data from the result's
                // RollbackToken.
                if (await Act("quarantaene", "In Quarantäne verschieben", path, "Signaturtreffer: " + Clip(f.Summary),
                    dry, limited: true,
                    () => Task.FromResult<(ExecResult, string?, string?)>((_host.Quarantine(path), "quarantine", null)),
                    "q|" + path))
                    did++;
            }

        // 4) Warnungen auswerten – je Stufe gestaffelte Maßnahmen.
        var open = _host.OpenAlerts().Where(a => a.Status == AlertStatus.Open && a.Severity >= SeverityLevel.High).ToList();
        // Each open alert of High or above can trigger a process pause, a program block, a network
        // cut and an integrity check.
        foreach (var a in open)
        {
            if (c.StopSuspiciousProcesses && c.Level >= 2)
            {
                List<ProcessCandidate> cand;
                // Candidates are not fetched in Observe. A failing lookup yields no candidates, so
                // the process steps do nothing for that alert.
                try { cand = dry ? [] : _host.Candidates(a); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { cand = []; }
                // In Observe this single record stands for the pause step; because cand is empty,
                // no block records follow.
                if (dry)
                {
                    Record("prozess-anhalten", "Verdächtiges Programm anhalten", a.Title,
                        $"Warnung „{a.Title}“ ({DetectionService.SeverityName(a.Severity)}).",
                        "Beobachten", "würde das auffälligste Programm anhalten", true);
                }
                // Only the first candidate is acted on.
                foreach (var p in cand.Take(1))
                    if (await Act("prozess-anhalten", $"Programm anhalten: {p.Name} (PID {p.Pid})", p.Path,
                        p.Reason + "; Warnung „" + a.Title + "“.", dry, limited: true,
                        () => Task.FromResult<(ExecResult, string?, string?)>((ToExec(_host.Pause(p)), "measure", LatestMeasureId())),
                        "p|" + p.Path)) did++;

                // Needs Level 3 and a Critical alert. A skip for missing rights uses no cooldown,
                // so it is recorded again in every cycle.
                if (c.BlockPrograms && c.Level >= 3 && a.Severity >= SeverityLevel.Critical)
                    foreach (var p in cand.Take(1))
                    {
                        if (!_host.IsElevated())
                        {
                            Record("programm-blocken", "Blockieren von " + p.Name, p.Path,
                                "Braucht Administratorrechte; nicht ausgeführt.",
                                dry ? "Beobachten" : "Aktiv", "übersprungen", false);
                            continue;
                        }
                        // LatestMeasureId runs right after the host call, so the undo data is
                        // whichever active measure is newest at that moment.
                        if (await Act("programm-blocken", "Ausgehende Verbindungen blockieren: " + p.Name, p.Path,
                            "Kritische Warnung; Programm bleibt auffällig.", dry, limited: true,
                            () => Task.FromResult<(ExecResult, string?, string?)>((ToExec(_host.BlockProgram(p)), "measure", LatestMeasureId())),
                            "b|" + p.Path)) did++;
                    }
            }

            // Isolates only while no network-stage measure is active. The key "n|Netzwerkadapter"
            // also limits it to once per hour, and an undo of it holds it back.
            if (c.IsolateNetwork && c.Level >= 3 && a.Severity >= SeverityLevel.Critical &&
                !_host.ActiveMeasures().Any(m => m.Stage == ResponseStage.Network))
            {
                // Without rights the skip is recorded for every qualifying alert in every cycle.
                if (!_host.IsElevated())
                    Record("netzwerk-trennen", "Netzwerk trennen", "Netzwerkadapter",
                        "Braucht Administratorrechte; nicht ausgeführt.", dry ? "Beobachten" : "Aktiv", "übersprungen", false);
                else if (await Act("netzwerk-trennen", "Netzwerk vorübergehend trennen", "Netzwerkadapter",
                    "Kritische Warnung „" + a.Title + "“; wird automatisch wieder aktiviert.", dry, limited: true,
                    () => Task.FromResult<(ExecResult, string?, string?)>((ToExec(_host.CutNetwork()), "measure", LatestMeasureId())),
                    "n|Netzwerkadapter"))
                    did++;
            }

            // TryAdd runs first, so integrity runs at most once per alert id for the life of this
            // instance, even if starting it fails. It runs under the lock that Undo also takes.
            bool firstForAlert = false;
            if (!dry) lock (_lock) firstForAlert = _cooldown.TryAdd("i|" + a.Id, _now());
            // A false return from RunIntegrity leaves no log entry, but the key added above still
            // blocks a second start for this alert.
            if (firstForAlert && _host.RunIntegrity(0))
                Record("integritaet", "Integritätsprüfung", a.Title, "Nach der Warnung.", "Aktiv", "gestartet", true);
        }

        // 5) Abweichungen der Einstellungen von der Richtlinie beheben.
        if (c.Harden && c.Level >= 2 && _now() - _lastHardenTry > TimeSpan.FromHours(6))
        {
            // Stored before the fixes run, so the whole hardening pass repeats at most every six
            // hours, whatever its outcome.
            _lastHardenTry = _now();
            foreach (var (id, title) in _host.FixableFailures())
            {
                if (!_host.IsElevated())
                {
                    Record("haerten", title, id, "Braucht Administratorrechte; nicht ausgeführt.",
                        dry ? "Beobachten" : "Aktiv", "übersprungen", false);
                    continue;
                }
                // Fixes return no undo kind, so a hardening step cannot be undone from the log.
                if (await Act("haerten", "Härten: " + title, id, "Die Prüfung schlägt fehl; es gibt eine sichere Korrektur.",
                    dry, limited: true,
                    () => Task.FromResult<(ExecResult, string?, string?)>((ToExec(_host.Fix(id)), null, null)), "h|" + id)) did++;
            }
        }

        // 6) Sicherung auffrischen.
        if (c.KeepBackupFresh && _host.BackupEnabled() && _now() - _lastBackupTry > TimeSpan.FromHours(6))
        {
            var last = _host.LastBackup();
            // Example: last backup 50 hours ago is over 48, so stale; with no backup recorded at
            // all it is stale too.
            var stale = last is null || _now() - last.Value > TimeSpan.FromHours(48);
            if (stale)
            {
                // Set only when stale, so a fresh backup keeps the check running in every cycle
                // without delay.
                _lastBackupTry = _now();
                if (await Act("sicherung", "Sicherung erstellen", "Sicherungsziel",
                    "Die letzte Sicherung ist älter als 48 Stunden.", dry, limited: false,
                    () => Task.FromResult<(ExecResult, string?, string?)>((
                        _host.RunBackup()
                            ? new ExecResult(true, "Sicherung gestartet.")
                            : new ExecResult(false, "Sicherung nicht möglich."), null, null))))
                    did++;
            }
        }

        // Fired once per cycle after all steps, so listeners refresh only once.
        Changed?.Invoke();
        return did;
    }

    /// <summary>
    /// Example: a 130-character text becomes its first 120 characters plus an ellipsis.
    /// </summary>
    private static string Clip(string s) => s.Length <= 120 ? s : s[..120] + "…";

    private static ExecResult ToExec(ElevatedResult r) => new(r.Ok, r.Message);

    /// <summary>
    /// Führt eine Maßnahme aus. Obergrenze und Schutzlisten prüfen begrenzte Maßnahmen;
    /// die harmlose Signaturaktualisierung unterliegt ihnen nicht.
    /// </summary>
    private async Task<bool> Act(string rule, string action, string target, string reason, bool dry, bool limited,
        Func<Task<(ExecResult Result, string? Kind, string? Data)>> run, string? cooldownKey = null)
    {
        // Returns false in Observe, so Tick's count covers only actions that really ran.
        if (dry)
        {
            Record(rule, action, target, reason, "Beobachten", "würde ausgeführt", true);
            return false;
        }
        if (limited)
        {
            // A MaxActionsPerHour of zero or less counts as 1. Example: with 5 allowed and 5
            // successes in the last hour, the action is refused and a notification goes out on
            // each refused attempt.
            if (ActionsLastHour >= Math.Max(1, Cfg.MaxActionsPerHour))
            {
                Record(rule, action, target, reason, "Aktiv", "nicht ausgeführt: Stundengrenze erreicht", false);
                _host.Notify("Autopilot pausiert", $"Die Höchstzahl von {Cfg.MaxActionsPerHour} Maßnahmen je Stunde ist erreicht. Bitte prüfen Sie die Lage.", EventLevel.Warning);
                return false;
            }
            if (cooldownKey is not null)
                lock (_lock)
                {
                    // A blocked key returns silently with no log entry. The key is claimed before
                    // the protected check and the run, so failed or protected attempts also hold
                    // that target back for an hour.
                    if (_cooldown.TryGetValue(cooldownKey, out var t) && _now() - t < TimeSpan.FromHours(1))
                        return false;
                    _cooldown[cooldownKey] = _now();
                }
            // Only rooted targets longer than three characters are checked, so names such as
            // "Netzwerkadapter" or a bare "C:\" skip this test.
            if (target.Length > 3 && Path.IsPathRooted(target) && ResponseExecutor.IsProtected(target))
            {
                Record(rule, action, target, reason, "Aktiv", "nicht ausgeführt: geschützter Bereich", false);
                return false;
            }
        }

        (ExecResult Result, string? Kind, string? Data) res;
        // Exceptions from the action become a failed result, so they are recorded like any other
        // failure.
        try { res = await run(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { res = (new ExecResult(false, ex.GetType().Name + ": " + ex.Message), null, null); }
        // Only successful limited actions count toward the hourly cap.
        if (res.Result.Ok && limited) lock (_lock) _actions.Add(_now());

        // Bei der Quarantäne steckt das Rücknahme-Merkmal in RollbackToken, sonst im dritten Wert.
        var data = res.Kind == "quarantine" ? res.Result.RollbackToken : res.Data;

        // Undo kind and data are stored only on success, so failed actions cannot be undone.
        Record(rule, action, target, reason, "Aktiv", res.Result.Message, res.Result.Ok,
            res.Result.Ok ? res.Kind : null, res.Result.Ok ? data : null);
        if (res.Result.Ok && limited)
            _host.Notify("Autopilot: " + action, Clip(target) + " – " + Clip(reason) + " (Rücknahme auf der Seite „" +
                "Autopilot“)", EventLevel.Warning);
        return res.Result.Ok;
    }

    /// <summary>
    /// Null when no measure is active, which leaves the decision without undo data.
    /// </summary>
    private string? LatestMeasureId() =>
        _host.ActiveMeasures().OrderByDescending(m => m.Time).FirstOrDefault()?.Id;

    private void Record(string rule, string action, string target, string reason, string mode, string result,
        bool ok, string? undoKind = null, string? undoData = null)
    {
        // The id is the first eight hex characters of a new GUID; Undo looks entries up by it.
        var d = new AutopilotDecision(Guid.NewGuid().ToString("N")[..8], _now(), rule, action, target, reason,
            mode, result, ok, undoKind, undoData);
        lock (_lock)
        {
            _log.Add(d);
            // At 301 entries the oldest one is dropped.
            if (_log.Count > 300) _log = _log.OrderByDescending(x => x.Time).Take(300).ToList();
            // Saved under the lock, so concurrent writers do not interleave; the event is written
            // after the lock is released.
            Save();
        }
        _events.Write(ok ? EventLevel.Info : EventLevel.Warning, Source, mode + ": " + action,
            target + " | " + reason + " | " + result);
    }

    private void Save()
    {
        // Only IOException is swallowed; the in-memory log stays current and is written again with
        // the next record.
        try { File.WriteAllText(_file, JsonSerializer.Serialize(_log, Json)); }
        catch (IOException) { }
    }

    /// <summary>Nimmt eine Aktion des Selbstlaufs zurück – soweit das Merkmal noch reicht.</summary>
    public ExecResult Undo(string id)
    {
        AutopilotDecision? d;
        // Looked up under the lock; the host's undo call then runs outside it.
        lock (_lock) d = _log.FirstOrDefault(x => x.Id == id);
        if (d is null) return new ExecResult(false, "Eintrag nicht gefunden.");
        if (d.Undone) return new ExecResult(false, "Schon zurückgenommen.");
        if (d.UndoKind is null || d.UndoData is null) return new ExecResult(false, "Diese Maßnahme lässt sich nicht zurücknehmen.");

        // Quarantine restores use the rollback token; measures use the stored measure id.
        ExecResult r = d.UndoKind switch
        {
            "quarantine" => _host.RestoreQuarantine(d.UndoData),
            "measure" => ToExec(_host.UndoMeasure(d.UndoData)),
            _ => new ExecResult(false, "Unbekannte Rücknahme."),
        };
        if (r.Ok)
        {
            lock (_lock)
            {
                var i = _log.FindIndex(x => x.Id == id);
                // A copy with Undone set replaces the entry, provided trimming has not dropped it
                // meanwhile.
                if (i >= 0) _log[i] = d with { Undone = true };
                Save();
            }
            _events.Write(EventLevel.Info, Source, "Autopilot-Maßnahme zurückgenommen: " + d.Action, d.Target);
            // Every key ending in "|" plus the target, ignoring case, gets a time 23 hours ahead.
            // Act blocks while the elapsed time is under an hour, so an undo at 10:00 holds the
            // target back until 10:00 the next day.
            lock (_lock)
                foreach (var k in _cooldown.Keys.Where(k => k.EndsWith("|" + d.Target, StringComparison.OrdinalIgnoreCase)).ToList())
                    _cooldown[k] = _now().AddHours(23); // nach der Rücknahme nicht sofort erneut eingreifen
            Changed?.Invoke();
        }
        return r;
    }
}
