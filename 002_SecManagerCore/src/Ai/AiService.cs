namespace SecManager.Core.Ai;

using SecManager.Core.Events;
using SecManager.Core.Util;

/// <summary>
/// Facade for the AI layer as seen by the UI: analysis, proposal queue, execution.
/// Owns the singletons (ledger, audit, gateway configuration).
///
/// Evaluation of a recommendation uses the same pieces:
/// this service analyzes EXISTING evidence (never creates new telemetry itself), the
/// pseudonymized, structured payload goes to the provider, and the response is validated,
/// deduplicated, policy-checked and audited.
///
/// Not evaluated in this build:
/// - service enforcement of policies (local settings are user-controlled and only
///   influence recommendations),
/// - the service command channel and quorum approvals (no service protocol exists in
///   this build; the UI and the CLI execute strictly local, allow-listed actions),
/// - playbooks, incidents and data export/disposal.
/// </summary>
public sealed class AiService : IDisposable
{
    /// <summary>
    /// Expiry is lazy: a pending proposal older than this only becomes Expired when Expire() runs,
    /// which happens on reading Proposals and at the start of Approve.
    /// </summary>
    public static readonly TimeSpan ProposalTtl = TimeSpan.FromMinutes(30);

    public AiUsageLedger Ledger { get; }
    public AiAuditLog Audit { get; }
    public ApiKeyStore Key { get; }
    public ResponseExecutor Executor { get; }
    public AiGateway Gateway { get; }
    public Pseudonymizer Pseudonymizer { get; }

    /// <summary>The privileged service is not available in this build (no service protocol
    /// exists), so service-gated actions are never executed and service-gated levels are
    /// unavailable.</summary>
    public bool ServiceAvailable => false;

    /// <summary>Raised when proposals change; subscribers should marshal to the UI thread.</summary>
    public event Action? Changed;

    readonly List<Proposal> _proposals = new();
    readonly Func<AppSettings> _settings;
    readonly EventLog _events;
    readonly Func<DeviceRole> _role;
    readonly Func<bool> _premium;
    readonly Func<List<TelemetryRecord>> _telemetry;
    readonly Func<DateTime> _now;
    readonly IActionExecutor _exec;
    readonly object _lock = new();
    string _lastSignature = "";
    int _runs;
    DateTime _lastAnalysis = DateTime.MinValue;
    System.Threading.Timer? _debounce;
    Action<SecurityEvent>? _onEvent;
    /// <summary>Actions that ran, per proposal and index: each runs and counts once.</summary>
    readonly HashSet<(Proposal, int)> _done = new();

    public AiService(Func<AppSettings> settings, EventLog events, string dataDir,
                     Func<DeviceRole>? role = null,
                     Func<AiSettings, IAiProvider?>? providerFor = null,
                     Func<List<TelemetryRecord>>? telemetry = null,
                     Func<DateTime>? now = null,
                     Func<string, string>? scan = null,
                     Func<bool>? premium = null,
                     IActionExecutor? executor = null,
                     string? systemPrompt = null)
    {
        _settings = settings;
        _events = events;
        _role = role ?? (() => RoleStore.Read());
        _now = now ?? (() => DateTime.Now);
        // The default source is read on every analysis. AnalyzeAsync runs it on a worker thread.
        _telemetry = telemetry ?? (() => TelemetryCollector.Read(TimeSpan.FromHours(1), 50));
        _premium = premium ?? (() => true);
        Key = new ApiKeyStore(Path.Combine(dataDir, "ai-key.bin"));
        Ledger = new AiUsageLedger(Path.Combine(dataDir, "ai-usage.json"));
        Audit = new AiAuditLog(Path.Combine(dataDir, "ai-audit.jsonl"));
        // The key is read from disk, so it survives restarts. A new one is generated only when the
        // file is missing, empty or unreadable.
        Pseudonymizer = new Pseudonymizer(LoadPseudoKey(Path.Combine(dataDir, "ai-pseudo.key")),
                                          LocalContext.Current());
        // Settings are passed as a lambda so the executor sees later changes without being
        // rebuilt. The gateway below does the same.
        Executor = new ResponseExecutor(() => settings().Ai,
                                        Path.Combine(dataDir, "quarantine"), Audit, scan);
        // Execution goes through this one interface: until the privileged
        // service exists the only executor is the local one, which never treats a
        // proposal as authorization.
        _exec = executor ?? Executor;
        // An unknown provider string maps to no provider (null).
        providerFor ??= a => a.Provider switch
        {
            AiSettings.ProviderCloud => new ClaudeProvider(() => Key.Get(), a.Model),
            AiSettings.ProviderLocal => new OllamaProvider(a.OllamaUrl, a.Model),
            _ => null,
        };
        Gateway = new AiGateway(() => settings().Ai, providerFor, Ledger, Pseudonymizer, events, systemPrompt);
    }

    /// <summary>
    /// Only IOException and FormatException fall through to a new key; other exceptions propagate.
    /// </summary>
    static byte[] LoadPseudoKey(string path)
    {
        try
        {
            var s = Secret.Unprotect(File.ReadAllText(path));
            if (s is { Length: > 0 }) return Convert.FromBase64String(s);
        }
        catch (Exception ex) when (ex is IOException or FormatException) { }
        var key = Pseudonymizer.NewKey();
        // If writing fails, the new key is still returned and used for this session only. The next
        // start generates another.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, Secret.Protect(Convert.ToBase64String(key)));
        }
        catch (IOException) { }
        return key;
    }

    /// <summary>
    /// Returns a newest-first copy, expired under the lock, so a caller never sees a Pending
    /// proposal that is past its TTL.
    /// </summary>
    public IReadOnlyList<Proposal> Proposals { get { lock (_lock) { Expire(); return _proposals.OrderByDescending(p => p.Created).ToList(); } } }

    /// <summary>Settings after applying hard policy limits that no configuration may undo.</summary>
    public AiSettings Effective()
    {
        // The settings are cloned so the cap below never changes the stored settings.
        var a = _settings().Ai.Clone();
        // ServiceAvailable is false, so a configured user-PC level of 3 becomes 2 here.
        if (!ServiceAvailable) a.AutonomyUserPc = Math.Min(a.AutonomyUserPc, 2);
        return a;
    }

    void Expire()
    {
        // Only Pending proposals change; Executed and Rejected keep their status.
        foreach (var p in _proposals.Where(p => p.Status == ProposalStatus.Pending && p.IsExpired(_now())))
            p.Status = ProposalStatus.Expired;
    }

    /// <summary>Listens to new local Warnungen/Kritisch events and schedules an analysis a
    /// few minutes later (debounced). Respects the master switch — with it off, nothing
    /// runs in the background either.</summary>
    public void StartAuto()
    {
        // A later call replaces the handler; Dispose removes it.
        _events.Raised -= _onEvent;
        _events.Raised += _onEvent = e =>
        {
            // Events from "KI" are ignored, including this service's own finding events, so an
            // analysis does not schedule another. Enabled is checked per event, so turning AI off
            // stops scheduling at once.
            if (!_settings().Ai.Enabled || e.Source == "KI" || e.Level == EventLevel.Info) return;
            lock (_lock)
            {
                // ??= starts the timer only on the first qualifying event. Later events inside the
                // two minutes do not push the run back.
                _debounce ??= new System.Threading.Timer(async _ =>
                {
                    // The timer is cleared before analyzing, so events raised during the run
                    // schedule a fresh one.
                    lock (_lock) { _debounce?.Dispose(); _debounce = null; }
                    try { await AnalyzeAsync(); }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    { _events.Write(EventLevel.Info, "KI", "Automatische Analyse fehlgeschlagen.", ex.GetType().Name); }
                }, null, TimeSpan.FromMinutes(2), System.Threading.Timeout.InfiniteTimeSpan);
            }
        };
        // Purging runs once, at start. I/O failures leave the log as it is.
        try { Audit.Purge(_settings().Ai.RetentionDays); } catch (IOException) { }
    }

    /// <summary>Runs one analysis over recent findings. Returns the new proposal (if any),
    /// which may involve a cloud call. Safe to call from a UI button.</summary>
    public async Task<AnalysisOutcome> AnalyzeAsync(CancellationToken ct = default)
    {
        var s = _settings().Ai;
        if (!s.Enabled || s.Provider == AiSettings.ProviderNone)
            return new AnalysisOutcome(AiOutcome.Disabled, "KI ist aus.", null);
        if (!_premium())
            return new AnalysisOutcome(AiOutcome.Disabled,
                "Der KI-Assistent ist eine Premium-Funktion.", null);

        // Telemetry first: every evaluation rule (including local-only ones) creates only
        // LOCAL evidence, and events are de-duplicated by EventId so re-reading whole
        // scheduled tasks on every run yields at most one event per distinct finding.
        try
        {
            // Deduplication only looks at the last 500 events. A finding whose earlier event has
            // dropped out of that window is written again.
            var known = _events.Recent(500).Select(e => e.EventId).ToHashSet();
            var fresh = await Task.Run(_telemetry, ct);
            foreach (var e in TelemetryRules.Evaluate(fresh))
                if (!known.Contains(e.EventId))
                    _events.Write(e.Level, e.Source, e.Message, e.Detail, e.EventId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _events.Write(EventLevel.Info, "KI", "Windows-Telemetrie konnte nicht gelesen werden.", ex.GetType().Name); }

        var since = _now().AddHours(-24);
        var input = _events.Recent(500)
            .Where(e => e.Time >= since && e.Level >= EventLevel.Warning && e.Source != "KI")
            .Reverse().ToList();
        // With no qualifying events there is no provider call, no audit entry and no proposal.
        if (input.Count == 0)
            return new AnalysisOutcome(AiOutcome.Ok, "Keine auffälligen Ereignisse in den letzten 24 Stunden.", null);

        _lastAnalysis = _now();
        // The month's totals before the call: the audit entry records what this call booked.
        long in0 = Ledger.InputTokens, out0 = Ledger.OutputTokens;
        var r = await Gateway.AnalyzeAsync(input, ct);
        // Every provider attempt is audited, successful or not.
        Audit.Append("analysis", new { result = r.Outcome.ToString(), events = input.Count,
                                       provider = s.Provider, model = s.Model,
                                       inputTokens = Ledger.InputTokens - in0, outputTokens = Ledger.OutputTokens - out0 });
        if (!r.Ok)
        {
            Changed?.Invoke();
            return new AnalysisOutcome(r.Outcome, r.Message ?? "Keine Auswertung.", null);
        }

        var f = r.Finding!;
        // cooldown: bump a run counter if the same finding repeats
        var sig = f.Category + "|" + string.Join(",", f.Actions.Select(x => x.Type).Distinct().Order());
        // The same signature yields 1, 2, 3 on consecutive runs. Any different finding resets it
        // to 1.
        _runs = sig == _lastSignature ? _runs + 1 : 1;
        _lastSignature = sig;

        var eff = Effective();
        var ctx = new PolicyContext(_role(), ActionsInLast15Min(), false, ConsistentRuns: _runs);
        var decisions = PolicyEngine.Decide(f, eff, ctx);
        // Message and detail are flattened pairwise, with a null detail becoming "". The executor
        // receives this text on approval.
        var p = new Proposal { Finding = f, Decisions = decisions, Expires = _now().Add(ProposalTtl),
                               ObservedText = input.SelectMany(e => new[] { e.Message, e.Detail ?? "" }).ToList() };
        lock (_lock) _proposals.Add(p);
        Audit.Append("finding", new { id = p.Id, title = f.Title, category = f.Category,
                                      severity = f.Severity.ToString(), confidence = f.Confidence,
                                      score = PolicyEngine.Score(f), evidence = f.EvidenceIds,
                                      actions = decisions.Select(d => new { type = d.Action.Type.ToString(),
                                                                            decision = d.Decision.ToString(),
                                                                            reason = d.Reason }) });
        // Findings of severity High and above are raised as Warning, under source "KI", which
        // StartAuto ignores.
        _events.Write(f.Severity >= FindingSeverity.High ? EventLevel.Warning : EventLevel.Info,
                      "KI", "KI-Befund: " + f.Title, f.Summary);
        Changed?.Invoke();
        return new AnalysisOutcome(AiOutcome.Ok, "Befund erstellt.", p);
    }

    int ActionsInLast15Min()
    {
        // The window uses UtcNow, not the injected clock, because audit entries carry TimeUtc.
        var limit = DateTime.UtcNow.AddMinutes(-15);
        return Audit.ReadAll().Count(e => e.Kind == "execute" && e.TimeUtc >= limit);
    }

    /// <summary>Executes ONE action of a proposal after explicit confirmation in the UI.
    /// Re-checks expiry and status, re-evaluates policy — never executes with stale data.</summary>
    public ExecResult Approve(string proposalId, int actionIndex, string approvedBy, bool dryRun)
    {
        Proposal? p;
        // Expire runs before lookup, so a proposal past its TTL is refused even if nobody has read
        // Proposals since.
        lock (_lock) { Expire(); p = _proposals.FirstOrDefault(x => x.Id == proposalId); }
        if (p is null) return new ExecResult(false, "Vorschlag nicht gefunden.");
        if (p.Status != ProposalStatus.Pending) return new ExecResult(false, p.Status == ProposalStatus.Expired
            ? "Vorschlag ist abgelaufen." : "Vorschlag ist bereits bearbeitet.");
        if (actionIndex < 0 || actionIndex >= p.Decisions.Count) return new ExecResult(false, "Maßnahme nicht gefunden.");
        lock (_lock) if (_done.Contains((p, actionIndex))) return new ExecResult(false, "Maßnahme ist bereits ausgeführt.");
        // Re-evaluate policy at approval time (state may have changed); never skip.
        var d0 = PolicyEngine.Decide(p.Finding!, Effective(),
                                     new PolicyContext(_role(), ActionsInLast15Min(), false,
                                                       Math.Max(_runs, 1)))[actionIndex];
        // Only UserConfirm and ApprovalRequired pass, or any decision whose action type is
        // NoAction or Notify (a hint, always ShowOnly).
        if (d0.Decision != Decision.UserConfirm && d0.Decision != Decision.ApprovalRequired
            && d0.Action.Type is not (ActionType.NoAction or ActionType.Notify))
            return new ExecResult(false, "Die Policy erlaubt diese Maßnahme aktuell nicht: " + d0.Reason);
        // An action requiring service approval can never run without that service — even
        // when the user asked to approve and go. Refuse rather than silently downgrade.
        if (d0.Decision == Decision.ApprovalRequired)
            return new ExecResult(false, "Genehmigung durch den Dienst nötig; der Dienst ist in diesem Stand nicht verfügbar.");
        // Placeholders are resolved against the local mapping here, at execution time,
        // behind all of the above checks. The model never saw these names.
        var act = d0.Action with { Target = Pseudonymizer.Resolve(d0.Action.Target) };
        // A ShowOnly decision only gets here for NoAction or Notify, and it is handed to the executor as
        // UserConfirm.
        var r = _exec.Execute(act, d0.Decision == Decision.ShowOnly ? Decision.UserConfirm : d0.Decision,
                              dryRun, approvedBy, p.ObservedText);
        // Dry runs change neither the results nor the status.
        if (!dryRun && r.Ok)
        {
            lock (_lock)
            {
                _done.Add((p, actionIndex));
                // A shown hint is no result, so it never closes a proposal that has other actions.
                if (act.Type != ActionType.Notify) p.Results.Add(r.Message);
                // A proposal is executed after one success if it has a single decision; otherwise
                // once successes reach the number of UserConfirm decisions. With 3 decisions, 2 of
                // them UserConfirm, that happens after the second success.
                if (p.Decisions.Count == 1 ||
                    p.Results.Count >= p.Decisions.Count(x => x.Decision == Decision.UserConfirm))
                    p.Status = ProposalStatus.Executed;
            }
            _events.Write(EventLevel.Info, "KI", "KI-Maßnahme ausgeführt: " + act.Type, "freigegeben von " + approvedBy + ": " + r.Message);
        }
        Changed?.Invoke();
        return r;
    }

    public void Reject(string proposalId, string by)
    {
        lock (_lock)
        {
            var p = _proposals.FirstOrDefault(x => x.Id == proposalId);
            if (p is not null && p.Status == ProposalStatus.Pending) p.Status = ProposalStatus.Rejected;
        }
        // The rejection is audited even when the id is unknown or the proposal is no longer
        // pending.
        Audit.Append("reject", new { proposal = proposalId, by });
        Changed?.Invoke();
    }

    /// <summary>
    /// Releases the debounce timer and the event handler of StartAuto.
    /// </summary>
    public void Dispose() { _events.Raised -= _onEvent; lock (_lock) _debounce?.Dispose(); }
}
