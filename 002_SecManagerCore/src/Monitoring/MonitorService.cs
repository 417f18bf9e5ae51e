using SecManager.Core.Antivirus;
using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Integrity;

namespace SecManager.Core.Monitoring;

/// <summary>
/// Der Wächter im Hintergrund: prüft regelmäßig den Systemzustand, hält NEMESIS
/// Shield selbst auf Höchstschutz und beobachtet den Downloadordner – ohne manuelles
/// Eingreifen. Alles, was auffällt, erscheint im Ereignisprotokoll.
/// </summary>
public sealed class MonitorService : IDisposable
{
    private readonly AppSettings _settings;
    private readonly ScanEngine _engine;
    private readonly IntegrityService _integrity;
    private readonly EventLog _log;
    private readonly Func<bool> _isPremium;
    private CancellationTokenSource? _cts;
    // The token of _cts, taken at Start; None while stopped. A callback still in flight during
    // Stop reads this copy, which stays usable (cancelled) after Stop has disposed the source.
    private CancellationToken _ct;
    private Timer? _timer;
    private Timer? _sigTimer;
    private FileSystemWatcher? _watcher;

    /// <summary>
    /// Start leaves _cts null when it returns early for a missing licence, so Running then stays
    /// false.
    /// </summary>
    public bool Running => _cts != null;
    public DateTime? LastIntegrityRun { get; private set; }
    /// <summary>What the signature update asks for the current versions; null: ClamAV's DNS TXT record.</summary>
    public Func<CancellationToken, Task<ClamVersions?>>? VersionLookup { get; init; }

    private readonly HashSet<string> _reportedChanges = new();
    private readonly HashSet<string> _reportedRisks = new();
    private readonly Dictionary<string, DateTime> _recentDownloads = new();
    private readonly SemaphoreSlim _integrityGate = new(1, 1);
    private readonly SemaphoreSlim _sigGate = new(1, 1);

    public MonitorService(AppSettings settings, ScanEngine engine, IntegrityService integrity, EventLog log, Func<bool> isPremium)
    {
        _settings = settings; _engine = engine; _integrity = integrity; _log = log; _isPremium = isPremium;
    }

    public void Start()
    {
        if (Running) return;
        if (!_isPremium())
        {
            // Die dauerhafte Überwachung ist eine Premium-Funktion. Ohne Lizenz wird sie
            // freundlich übersprungen – das Programm wird dadurch nicht unbenutzbar.
            _log.Write(EventLevel.Info, "Überwachung", "Dauerhafte Überwachung ist eine Premium-Funktion (Lizenz eingeben).");
            return;
        }
        _cts = new CancellationTokenSource();
        _ct = _cts.Token;
        // Both intervals have floors. An IntegrityIntervalMinutes of 0 or 3 gives 5 minutes, and a
        // SignatureUpdateHours of 0 gives 1 hour. The first runs come 20 s and 45 s after start.
        var interval = TimeSpan.FromMinutes(Math.Max(5, _settings.IntegrityIntervalMinutes));
        // The returned task is discarded; RunIntegrityAsync catches its own failures and logs
        // them.
        _timer = new Timer(_ => _ = RunIntegrityAsync(), null, TimeSpan.FromSeconds(20), interval);

        if (_settings.AutoUpdateSignatures)
            _sigTimer = new Timer(_ => _ = UpdateSignaturesAsync(), null, TimeSpan.FromSeconds(45),
                TimeSpan.FromHours(Math.Max(1, _settings.SignatureUpdateHours)));

        StartDownloadWatcher();
        _log.Write(EventLevel.Info, "Überwachung", "Dauerhafte Überwachung gestartet.");
    }

    public void Stop()
    {
        if (!Running) return;
        // Cancelling first lets runs already in flight stop. Disposing a timer does not wait for a
        // callback that is already running.
        _cts!.Cancel(); _cts.Dispose(); _cts = null; _ct = default;
        _timer?.Dispose(); _timer = null;
        _sigTimer?.Dispose(); _sigTimer = null;
        _watcher?.Dispose(); _watcher = null;
        _log.Write(EventLevel.Info, "Überwachung", "Dauerhafte Überwachung angehalten.");
    }

    public void Restart()
    {
        Stop();
        if (_settings.MonitorEnabled) Start();
    }

    /// <summary>Führt einen Integritätsvergleich aus (periodisch oder von Hand).</summary>
    public async Task<IntegrityReport?> RunIntegrityAsync()
    {
        // WaitAsync(0) never queues: an overlapping timer tick or manual call gets null at once
        // instead of a second run.
        if (!await _integrityGate.WaitAsync(0)) return null; // bereits eine Prüfung aktiv
        try
        {
            // The token is taken once per run. When the service is stopped, a manual run uses None
            // and Stop cannot cancel it.
            var ct = _ct;
            var report = await Task.Run(() => _integrity.Run(ct), ct);
            LastIntegrityRun = DateTime.Now;
            // Report is only reached while _integrityGate is held, so its HashSets are never
            // touched by two runs at once.
            Report(report);
            var done = AfterIntegrity;
            if (done != null) Task.Run(done); // Berichte nachziehen – ohne die Prüfung zu bremsen
            return report;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            _log.Write(EventLevel.Warning, "Integrität", "Integritätsprüfung fehlgeschlagen.", ex.Message);
            return null;
        }
        finally { _integrityGate.Release(); }
    }

    private void Report(IntegrityReport r)
    {
        if (r.FirstRun)
            _log.Write(EventLevel.Info, "Integrität", "Erste Aufnahme des Systemzustands als Grundlinie gespeichert. Bitte unter „Integrität“ prüfen.");

        // _reportedChanges only grows, so a change with a given Signature is logged once for the
        // lifetime of this instance.
        var fresh = r.Changes.Where(c => _reportedChanges.Add(c.Signature)).ToList();
        int posted = 0;
        var overflow = new List<IntegrityChange>();
        foreach (var c in fresh)
        {
            var level = c.Severity switch
            {
                Integrity.Severity.High => EventLevel.Critical,
                Integrity.Severity.Medium => EventLevel.Warning,
                _ => EventLevel.Info
            };
            // Kritische Abweichungen werden immer einzeln protokolliert; unkritische
            // Massen – vor allem auf älteren Windows-Versionen, deren Aufnahme mancher
            // Dienst nicht lesen darf – werden zu einem Sammelbericht zusammengefasst.
            if (level != EventLevel.Critical && posted >= MaxSingleIntegrityEvents) { overflow.Add(c); continue; }
            posted++;
            var kind = c.Kind switch { ChangeKind.Added => "Neu", ChangeKind.Removed => "Entfernt", _ => "Geändert" };
            _log.Write(
                level,
                "Integrität",
                $"{kind}: {c.Category} – {c.Key}",
                c.Before == null ? c.After : c.Before + " → " + c.After);
        }
        // The summary is always a Warning. Per category it reads, for example, "Dienste: 3 neu, 1
        // geändert, 0 entfernt".
        if (overflow.Count > 0)
            _log.Write(EventLevel.Warning, "Integrität",
                $"{overflow.Count} weitere Abweichungen (zusammengefasst)",
                string.Join("; ", overflow.GroupBy(c => c.Category).Select(g => $"{g.Key}: {g.Count(x => x.Kind == ChangeKind.Added)} neu, {g.Count(x => x.Kind == ChangeKind.Changed)} geändert, {g.Count(x => x.Kind == ChangeKind.Removed)} entfernt")));

        // A risk is keyed by Key and Value, so a changed value for the same key is reported again.
        foreach (var risk in r.Risks.Where(x => _reportedRisks.Add(x.Key + "|" + x.Value)))
            _log.Write(risk.Severity == Integrity.Severity.High ? EventLevel.Critical : EventLevel.Warning,
                "Sicherheitseinstellung", risk.RiskText!, risk.Key);

        // Risiko behoben? – verschwundene Merker wieder freigeben
        _reportedRisks.RemoveWhere(k => !r.Risks.Any(x => x.Key + "|" + x.Value == k));

        // These counts cover all changes in the report, including ones already logged in earlier
        // runs.
        _log.Write(EventLevel.Info, "Integrität",
            $"Prüfung abgeschlossen: {r.Changes.Count} Abweichung(en), {r.Risks.Count} Risiko(en)" +
            (r.Current.Warnings.Count > 0 ? $", {r.Current.Warnings.Count} Lücke(n) in der Prüfung" : ""));
    }

    // --- Signaturen aktuell halten ----------------------------------------

    public async Task<bool> UpdateSignaturesAsync()
    {
        if (!_isPremium())
        {
            _log.Write(EventLevel.Info, "Signaturen", "Signatur-Updates (SECCAV) sind in NEMESIS Shield Pro und Business enthalten.");
            return false;
        }
        if (!await _sigGate.WaitAsync(0)) return false;
        try
        {
            // Only a change of Newest after reloading decides between "aktualisiert" and "bereits
            // aktuell".
            var before = _engine.Signatures.Newest;
            // „auto“ als Kanal zieht jede veröffentlichte Aktualisierung, auch eine
            // noch nicht freigegebene – sonst ginge ein Hotfix in einer kostenpflichtigen
            // Version für immer in eine kostenlose, die vermeintlich aktuell bleibt.
            var result = await new SeccavDownloader(SignatureStore.DefaultDir, _settings.MirrorUrl, null, VersionLookup)
                .UpdateAsync("auto", false, ct: _ct);
            if (!result.Ok)
            {
                _log.Write(EventLevel.Warning, "Signaturen", "Automatische Aktualisierung fehlgeschlagen.",
                    result.Message.Length <= 300 ? result.Message : result.Message[^300..]);
                return false;
            }
            await Task.Run(() => _engine.LoadSignatures()); // neu eingespielte Signaturen sofort nutzen
            var changed = _engine.Signatures.Newest != before;
            _log.Write(EventLevel.Info, "Signaturen",
                changed ? $"Signaturen aktualisiert: {_engine.Signatures.Count:N0} Hash-Signaturen." : "Signaturen geprüft, bereits aktuell.");
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            _log.Write(EventLevel.Warning, "Signaturen", "Signaturen konnten nicht geladen werden.", ex.Message);
            return false;
        }
        finally { _sigGate.Release(); }
    }

    // --- Downloadordner überwachen ----------------------------------------

    private void StartDownloadWatcher()
    {
        if (!_settings.DownloadScanEnabled) return;
        var folder = _settings.DownloadFolder;
        if (!Directory.Exists(folder))
        {
            _log.Write(EventLevel.Warning, "Downloads", "Downloadordner nicht gefunden – keine automatische Prüfung.", folder);
            return;
        }

        _watcher = new FileSystemWatcher(folder)
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        _watcher.Created += (_, e) => Enqueue(e.FullPath);
        // A download first saved under a temporary extension is skipped by Enqueue. It is picked
        // up when it is renamed to its final name.
        _watcher.Renamed += (_, e) => Enqueue(e.FullPath);
        _watcher.Error += (_, e) =>
            _log.Write(EventLevel.Warning, "Downloads", "Überwachung des Downloadordners gestört (zu viele Ereignisse).", e.GetException().Message);
        _watcher.EnableRaisingEvents = true;
        _log.Write(EventLevel.Info, "Downloads", "Downloadordner wird überwacht: " + folder);
    }

    private static readonly HashSet<string> TempExts = new()
        { ".crdownload", ".part", ".tmp", ".download", ".opdownload", ".partial" };

    private void Enqueue(string path)
    {
        // Eine nur teilweise geladene Datei nicht prüfen – sonst meldet die
        // Prüfung des vollständigen Downloads denselben Fund noch ein zweites Mal.
        if (TempExts.Contains(Path.GetExtension(path).ToLowerInvariant())) return;
        lock (_recentDownloads)
        {
            // A second event for the same path within 10 seconds is dropped. Entries older than 5
            // minutes are pruned on each call. Watcher events arrive on pool threads, hence the
            // lock.
            if (_recentDownloads.TryGetValue(path, out var last) && (DateTime.Now - last).TotalSeconds < 10) return;
            _recentDownloads[path] = DateTime.Now;
            foreach (var k in _recentDownloads.Where(kv => (DateTime.Now - kv.Value).TotalMinutes > 5).Select(kv => kv.Key).ToList())
                _recentDownloads.Remove(k);
        }
        var ct = _ct;
        _ = Task.Run(() => ScanDownloadAsync(path, ct), ct);
    }

    private async Task ScanDownloadAsync(string path, CancellationToken ct)
    {
        try
        {
            // Warten, bis der Download fertig geschrieben ist.
            if (!await WaitUntilStableAsync(path, ct))
            {
                // A timeout while the file keeps changing for the full wait ends silently; only a
                // vanished file is logged.
                if (!File.Exists(path))
                    _log.Write(EventLevel.Warning, "Downloads",
                        "Download verschwand vor der Prüfung: " + Path.GetFileName(path),
                        path + " – möglicherweise vom Virenschutz entfernt oder verschoben");
                return;
            }

            var errors = new List<string>();
            var findings = _engine.ScanFile(path, errors, ct, out bool attempted);
            var name = Path.GetFileName(path);
            foreach (var f in findings)
                _log.Write(f.Verdict == Verdict.Malicious ? EventLevel.Critical : EventLevel.Warning, "Downloads",
                    (f.Verdict == Verdict.Malicious ? "Schadsoftware erkannt: " : "Verdächtige Datei: ") + name,
                    path + " – " + f.Summary);

            // Findings are already logged above. When errors occur, the "keine Auffälligkeit"
            // message is never written.
            if (errors.Count > 0)
            {
                // Bei einer Sicherheitsprüfung ist „nicht geprüft“ ein eigenes Ereignis –
                // niemals „sauber“. Besonders bei Archiven, die jetzt tief entpackt werden.
                _log.Write(EventLevel.Warning, "Downloads", "Download nur teilweise geprüft: " + name, string.Join("; ", errors.Take(3)));
                return;
            }
            // If nothing was attempted and nothing failed, no event is written.
            if (attempted && findings.Count == 0)
                _log.Write(EventLevel.Info, "Downloads", "Download geprüft, keine Auffälligkeit: " + name);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Write(EventLevel.Warning, "Downloads", "Download nicht prüfbar: " + System.IO.Path.GetFileName(path), ex.Message);
        }
    }

    private static async Task<bool> WaitUntilStableAsync(string path, CancellationToken ct)
    {
        long last = -1;
        for (int i = 0; i < 1200; i++) // höchstens 10 Minuten
        {
            ct.ThrowIfCancellationRequested();
            if (!File.Exists(path)) return false;
            try
            {
                // FileShare.None fails while the writer still holds the file, and resetting last
                // to -1 then requires two further successful opens. A file counts as stable when
                // two opens 500 ms apart see the same length, including 0 bytes.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                if (fs.Length == last) return true;
                last = fs.Length;
            }
            catch (IOException) { last = -1; } // noch gesperrt – weiter warten
            await Task.Delay(500, ct);
        }
        // 1200 rounds of 500 ms give the 10-minute limit. An UnauthorizedAccessException is not
        // caught here and reaches the caller's handler.
        return false;
    }

    /// <summary>Höchstens so viele Einzelmeldungen pro Integritätsprüfung – der Rest geht ins Sammelprotokoll.</summary>
    public const int MaxSingleIntegrityEvents = 20;

    /// <summary>
    /// Wird nach jeder Integritätsprüfung aufgerufen – etwa um Virenschutz- oder
    /// TK-Anbieter-Berichte nachzuziehen. Läuft abseits der Prüfung (Task.Run).
    /// </summary>
    public Action? AfterIntegrity { get; set; }

    public void Dispose() => Stop();
}
