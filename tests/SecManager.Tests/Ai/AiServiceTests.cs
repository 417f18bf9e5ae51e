/*
 * Drives AiService end to end against a loopback model. The constructor fills the event log with
 * one info, one warning and one critical event; each test then builds a service through Service,
 * runs analyses and checks what was sent, the audit trail, the token ledger, the proposals, and
 * the approval, execution and rollback of actions. Settings are read through a delegate, so
 * changing _settings.Ai after a service exists takes effect on its next call. Secret.KeyFile is
 * static and is reset in Dispose, and xUnit does not run tests in the same collection in parallel.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SecManager.Core;
using SecManager.Core.Ai;
using SecManager.Core.Events;
using SecManager.Core.Util;

namespace SecManager.Tests.Ai;

/// <summary>AiService as the app joins it: events in the log, a provider on loopback, proposals,
/// their approval and execution.</summary>
[Collection("Console")]   // sets ANTHROPIC_BASE_URL and Secret.KeyFile
public sealed class AiServiceTests : IDisposable
{
    private readonly TempDir _t = new();
    private readonly LoopbackModel _model = new();
    private readonly AppSettings _settings = new();
    private readonly EventLog _log;
    /// <summary>
    /// A file whose path goes into the warning event, so the model can name it as the quarantine
    /// target.
    /// </summary>
    private readonly string _evil;

    public AiServiceTests()
    {
        // Set before any service exists, so stored keys land in the temporary folder.
        Secret.KeyFile = _t["secret.key"];
        _log = new EventLog(_t["data/events.jsonl"]);
        _evil = _t.Write("dl/evil.exe", "MZ payload");
        // The info event is the control that must never leave; only the warning and the critical
        // event count as sent.
        _log.Write(EventLevel.Info, "Scan", "Prüfung gestartet");
        _log.Write(EventLevel.Warning, "Downloads", "Verdächtige Datei geladen", "Pfad: " + _evil);
        // The mail address in the detail checks that personal data is pseudonymised before
        // sending.
        _log.Write(EventLevel.Critical, "Ransomware", "Viele Dateien umbenannt", "Meldung an chef@example.com");
    }

    public void Dispose() { Secret.KeyFile = null; _model.Dispose(); _t.Dispose(); }

    /// <summary>
    /// Each call replaces _settings.Ai, so a test changes settings only after building its service;
    /// the role is fixed to AdminPC and autonomy defaults to 2.
    /// </summary>
    private AiService Service(string provider, int autonomy = 2)
    {
        _settings.Ai = new AiSettings { Enabled = true, Provider = provider, Model = "loop-1", OllamaUrl = _model.Url, AutonomyAdminPc = autonomy };
        return new AiService(() => _settings, _log, _t["data"], role: () => DeviceRole.AdminPC);
    }

    /// <summary>
    /// Ids of the warnings and worse that the model receives; KI events the service writes itself
    /// are left out, and the list is reversed so it matches the order the finding cites its
    /// evidence in.
    /// </summary>
    private string[] SentIds => _log.Recent().Where(e => e.Level >= EventLevel.Warning && e.Source != "KI").Reverse().Select(e => e.EventId).ToArray();

    /// <summary>
    /// Parses an audit entry's Data string so its JSON properties can be read.
    /// </summary>
    private static JsonElement Data(AuditEntry e) => JsonDocument.Parse(e.Data).RootElement;

    [Fact]
    public async Task Analyze_ThroughOllama_GivesProposalAuditAndEvent_WithEachCallsTokens()
    {
        using var svc = Service(AiSettings.ProviderLocal);
        var first = await svc.AnalyzeAsync();
        var ids = SentIds;
        // A second analysis, so the audit and ledger checks compare tokens call by call rather
        // than a single total.
        var second = await svc.AnalyzeAsync();

        Assert.Equal(AiOutcome.Ok, first.Outcome);
        var p = first.Proposal!;
        Assert.Equal(ids, p.Finding.EvidenceIds);
        Assert.Equal(ProposalStatus.Pending, p.Status);
        // Notify is only shown, while quarantining the file asks the user, as autonomy 2 on an
        // AdminPC allows.
        Assert.Equal([(ActionType.Notify, Decision.ShowOnly), (ActionType.QuarantineFile, Decision.UserConfirm)],
                     p.Decisions.Select(d => (d.Action.Type, d.Decision)));
        // The target is the real path from the event detail, so the proposal holds resolved
        // values, not tokens.
        Assert.Equal(_evil, p.Decisions[1].Action.Target);
        // Only warnings and worse leave, pseudonymised.
        var sent = _model.Requests[0];
        Assert.Equal("/api/chat", sent.Path);
        Assert.DoesNotContain("Prüfung gestartet", sent.Body);
        Assert.DoesNotContain("chef@example.com", sent.Body);
        // The mail address is sent as a MAIL- token.
        Assert.Contains("MAIL-", sent.Body);

        var analyses = svc.Audit.ReadAll().Where(e => e.Kind == "analysis").Select(Data).ToList();
        // Each analysis audit entry carries the tokens of its own call, in the order the model
        // booked them; the ledger holds their sum.
        Assert.Equal(_model.Booked.Select(b => (long)b.In), analyses.Select(a => a.GetProperty("inputTokens").GetInt64()));
        Assert.Equal(_model.Booked.Select(b => (long)b.Out), analyses.Select(a => a.GetProperty("outputTokens").GetInt64()));
        Assert.Equal(_model.Booked.Sum(b => b.In), svc.Ledger.InputTokens);
        var finding = Data(svc.Audit.ReadAll().First(e => e.Kind == "finding"));
        Assert.Equal(p.Id, finding.GetProperty("id").GetString());
        // The message counts the two events sent.
        Assert.Contains(_log.Recent(), e => e.Source == "KI" && e.Level == EventLevel.Warning && e.Message == "KI-Befund: 2 verdächtige Ereignisse");
        // Each successful analysis adds one proposal.
        Assert.Equal(2, svc.Proposals.Count);
        // Verify yields null when the audit trail checks out.
        Assert.Null(svc.Audit.Verify());
    }

    [Fact]
    public async Task Analyze_ThroughClaude_UsesTheStoredKeyAndBaseUrl()
    {
        // Points the cloud client at the loopback model; the finally block clears it so later
        // tests do not inherit it.
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", _model.Url);
        try
        {
            using var svc = Service(AiSettings.ProviderCloud);
            // No key has been stored yet.
            var none = await svc.AnalyzeAsync();
            // The key is stored with surrounding spaces; the Authorization header shows it
            // trimmed.
            svc.Key.Set("  sk-loopback-0123456789abcdef ");
            var r = await svc.AnalyzeAsync();

            Assert.Equal(AiOutcome.Error, none.Outcome);    // no key: no call
            Assert.Equal(AiOutcome.Ok, r.Outcome);
            Assert.Equal(SentIds, r.Proposal!.Finding.EvidenceIds);
            // Only the call made with the key reached the model.
            var sent = Assert.Single(_model.Requests);
            Assert.Equal("/v1/messages", sent.Path);
            Assert.Equal("Bearer sk-loopback-0123456789abcdef", sent.Headers["Authorization"]);
            Assert.Equal(_model.Booked[0].Out, svc.Ledger.OutputTokens);
            // The stored key file does not hold the key as plain text.
            Assert.DoesNotContain("sk-loopback", File.ReadAllText(_t["data/ai-key.bin"]));

            // The model now answers with a refusal stop reason.
            _model.StopReason = "refusal";
            Assert.Equal(AiOutcome.Refused, (await svc.AnalyzeAsync()).Outcome);
            Assert.Equal(_model.Booked.Sum(b => b.In), svc.Ledger.InputTokens);   // a refusal is booked too
        }
        finally { Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", null); }
    }

    [Fact]
    public async Task Approve_QuarantinesTheFile_AndRollbackRestoresIt()
    {
        using var svc = Service(AiSettings.ProviderLocal);
        var p = (await svc.AnalyzeAsync()).Proposal!;

        // A dry run reports success but leaves the file in place and the proposal pending.
        var dry = svc.Approve(p.Id, 1, "admin", dryRun: true);
        Assert.True(dry.Ok && File.Exists(_evil) && p.Status == ProposalStatus.Pending, dry.Message);
        var r = svc.Approve(p.Id, 1, "admin", dryRun: false);
        Assert.True(r.Ok, r.Message);
        Assert.False(File.Exists(_evil));
        // The quarantined copy is kept under the rollback token's name with a .qf extension.
        Assert.True(File.Exists(Path.Combine(_t["data/quarantine"], r.RollbackToken + ".qf")));
        Assert.Equal(ProposalStatus.Executed, p.Status);
        Assert.Contains(_log.Recent(), e => e.Message == "KI-Maßnahme ausgeführt: QuarantineFile");
        // An action that already ran is not run again.
        Assert.False(svc.Approve(p.Id, 1, "admin", false).Ok);

        // Rolling back with the token puts the original bytes back at the original path.
        Assert.True(svc.Executor.Rollback(r.RollbackToken!).Ok);
        Assert.Equal("MZ payload", File.ReadAllText(_evil));
        // The audit trail records the dry run, the execution and the rollback in that order.
        Assert.Equal(["dryrun", "execute", "rollback"], svc.Audit.ReadAll().Select(e => e.Kind).Where(k => k is "dryrun" or "execute" or "rollback"));
    }

    [Fact]
    public async Task Approve_SameActionTwice_RunsOnce_AndTheProposalWaitsForTheOther()
    {
        JsonObject Act(string type) => new() { ["type"] = type, ["target"] = _evil, ["rationale"] = "in den Ereignissen genannt" };
        // The model proposes two actions on the same file, a scan and a quarantine, citing the
        // first event it received.
        _model.Finding = events => new JsonObject
        {
            ["title"] = "Datei", ["category"] = "execution", ["severity"] = "high", ["confidence"] = 0.9,
            ["summary"] = (string?)events[0]!["message"], ["evidence_ids"] = new JsonArray((string?)events[0]!["id"]),
            ["actions"] = new JsonArray(Act("scan_file"), Act("quarantine_file")),
        };
        using var svc = Service(AiSettings.ProviderLocal);
        var p = (await svc.AnalyzeAsync()).Proposal!;

        // Action 0 runs once; asking again only returns a message, and the proposal stays pending
        // until its other action has run too.
        Assert.True(svc.Approve(p.Id, 0, "admin", false).Ok);
        Assert.Equal("Maßnahme ist bereits ausgeführt.", svc.Approve(p.Id, 0, "admin", false).Message);
        Assert.Equal(ProposalStatus.Pending, p.Status);
        // Only once both actions have run does the proposal count as executed.
        Assert.True(svc.Approve(p.Id, 1, "admin", false).Ok);
        Assert.Equal(ProposalStatus.Executed, p.Status);
    }

    [Fact]
    public async Task Approve_Notify_ShowsTheHint_AndReject_ClosesTheProposal()
    {
        _model.Finding = events => new JsonObject
        {
            ["title"] = "Hinweis", ["category"] = "other", ["severity"] = "low", ["confidence"] = 0.5,
            ["summary"] = (string?)events[0]!["message"], ["evidence_ids"] = new JsonArray((string?)events[0]!["id"]),
            ["actions"] = new JsonArray(new JsonObject { ["type"] = "notify", ["target"] = "Benutzer", ["rationale"] = "Belege reichen nicht" }),
        };
        // Autonomy 0 still lets the notify action be approved and marked executed.
        using var svc = Service(AiSettings.ProviderLocal, autonomy: 0);
        var hint = (await svc.AnalyzeAsync()).Proposal!;
        // A second analysis gives a separate proposal to reject.
        var other = (await svc.AnalyzeAsync()).Proposal!;

        var r = svc.Approve(hint.Id, 0, "anna", false);
        Assert.True(r.Ok, r.Message);
        Assert.Equal(ProposalStatus.Executed, hint.Status);
        svc.Reject(other.Id, "anna");
        Assert.Equal(ProposalStatus.Rejected, other.Status);
        // A rejected proposal counts as handled, so approving it is refused.
        Assert.Equal("Vorschlag ist bereits bearbeitet.", svc.Approve(other.Id, 0, "anna", false).Message);
        // An unknown proposal id yields a not-found message instead of an exception.
        Assert.Equal("Vorschlag nicht gefunden.", svc.Approve("nix", 0, "anna", false).Message);
    }

    [Fact]
    public async Task Analyze_OffOrWithoutPremium_SendsNothing()
    {
        using var svc = Service(AiSettings.ProviderLocal);
        // Switching off after construction is seen on the next analysis, since settings are read
        // through the delegate.
        _settings.Ai.Enabled = false;
        Assert.Equal(AiOutcome.Disabled, (await svc.AnalyzeAsync()).Outcome);
        _settings.Ai.Enabled = true;
        // A service without premium is refused even with analysis enabled; it uses its own data
        // folder so the first service's state does not interfere.
        using var free = new AiService(() => _settings, _log, _t["data2"], role: () => DeviceRole.AdminPC, premium: () => false);
        Assert.Equal(AiOutcome.Disabled, (await free.AnalyzeAsync()).Outcome);
        // Neither refusal sent anything to the model.
        Assert.Empty(_model.Requests);
    }
}
