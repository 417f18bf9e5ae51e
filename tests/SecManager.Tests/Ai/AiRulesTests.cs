/*
 * Checks the analysis gateway, the action policy, the role file reader, the settings validator and
 * the pseudonymiser, each on its own. Every test builds its own AiSettings. The gateway theory
 * shares the class's LoopbackModel, and its Requests count shows whether a refusal came before or
 * after a model call. Dispose releases the model first, then the temporary folder.
 */
using System.Text.Json.Nodes;
using SecManager.Core.Ai;
using SecManager.Core.Events;

namespace SecManager.Tests.Ai;

/// <summary>The rules the analysis rests on: gateway refusals, policy by role, settings,
/// pseudonymising.</summary>
public sealed class AiRulesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder for
    /// the event log and role files.
    /// </summary>
    private readonly TempDir _t = new();
    /// <summary>
    /// The fake model on loopback; the assertions read its recorded Requests and its per-call
    /// Booked token counts.
    /// </summary>
    private readonly LoopbackModel _model = new();
    public void Dispose() { _model.Dispose(); _t.Dispose(); }

    /// <summary>
    /// One warning and one critical event with two evidence ids; the UnknownEvidence case has the
    /// model cite an id outside this pair.
    /// </summary>
    private static readonly SecurityEvent[] Events =
    [
        new(DateTime.Now, EventLevel.Warning, "Downloads", "Verdächtige Datei", "/tmp/x.exe", "E-000000000001"),
        new(DateTime.Now, EventLevel.Critical, "Defender", "Schadsoftware", null, "E-000000000002"),
    ];

    /// <summary>
    /// Each refusal reason the gateway theory walks through; each InlineData row pairs it with the
    /// outcome and the number of requests the model should see.
    /// </summary>
    public enum Case { Off, NoModel, Budget, Rate, UnknownEvidence, Unreachable }

    /// <summary>
    /// A count of 0 means the gateway stopped before any request reached the model. Rate counts 1
    /// for the first, allowed analysis. UnknownEvidence counts 1 because the model did answer and
    /// only its reply was rejected.
    /// </summary>
    [Theory]
    [InlineData(Case.Off, AiOutcome.Disabled, 0)]
    [InlineData(Case.NoModel, AiOutcome.Disabled, 0)]
    [InlineData(Case.Budget, AiOutcome.BudgetExceeded, 0)]
    [InlineData(Case.Rate, AiOutcome.RateLimited, 1)]
    [InlineData(Case.UnknownEvidence, AiOutcome.Invalid, 1)]
    [InlineData(Case.Unreachable, AiOutcome.Error, 0)]
    public async Task Gateway_Refuses(Case c, AiOutcome expected, int calls)
    {
        // Only Off clears Enabled and only NoModel blanks the model name. Rate lowers the hourly
        // cap to one call, so the second analysis in the test hits it.
        var s = new AiSettings { Enabled = c != Case.Off, Provider = AiSettings.ProviderCloud, Model = c == Case.NoModel ? "" : "m",
                                 MaxCloudCallsPerHour = c == Case.Rate ? 1 : 30 };
        var ledger = new AiUsageLedger();
        // Booking 1000 input tokens at 1000 EUR per million tokens spends 1000 × 1000 / 1,000,000
        // = 1 EUR, the whole monthly budget of 1, so the next analysis is expected to stop before
        // sending.
        if (c == Case.Budget) { s.MonthlyBudgetEur = 1; s.InputPricePerMTokEur = 1000; ledger.Record(1000, 0); }
        // The reply cites an evidence id that is not among the events sent, so the schema check
        // must reject it as Invalid.
        if (c == Case.UnknownEvidence) _model.Finding = e => new JsonObject { ["title"] = "t", ["category"] = "other", ["severity"] = "info",
            ["confidence"] = 0.2, ["summary"] = "s", ["evidence_ids"] = new JsonArray("E-999999999999"), ["actions"] = new JsonArray() };
        // Port 1 on loopback has the connection fail, so the outcome is Error and no request
        // reaches the fake model.
        var url = c == Case.Unreachable ? "http://127.0.0.1:1" : _model.Url;
        var log = new EventLog(_t["events.jsonl"]);
        // The provider factory returns an Ollama client for url whatever Provider says, so every
        // case talks either to the loopback model or to the dead port.
        var gw = new AiGateway(() => s, a => new OllamaProvider(url, a.Model), ledger,
                               new Pseudonymizer(Pseudonymizer.NewKey(), new LocalContext("anna", "PC1", "FIRMA")), log);
        // In the Rate case the first analysis must succeed, which uses up the single call allowed
        // in the hour.
        if (c == Case.Rate) Assert.Equal(AiOutcome.Ok, (await gw.AnalyzeAsync(Events)).Outcome);

        var r = await gw.AnalyzeAsync(Events);

        Assert.Equal(expected, r.Outcome);
        // No refusal of any kind may carry a finding.
        Assert.Null(r.Finding);
        Assert.Equal(calls, _model.Requests.Count);
        Assert.Equal(c != Case.Off, log.Recent().Any(e => e.Source == "KI"));   // only a plain switch-off is silent
        // A rejected reply still costs tokens: the ledger holds exactly the input tokens the model
        // booked for its one answer.
        if (c == Case.UnknownEvidence) Assert.Equal(_model.Booked[0].In, ledger.InputTokens);
    }

    /// <summary>
    /// Rows give role, autonomy level, action, evidence count, runs, recent count and expected
    /// decision. At level 2 on an AdminPC, quarantine asks the user, but a recent count of 3 turns
    /// it to Deny. terminate_process with one evidence id over two runs is only shown, while two
    /// ids ask the user. isolate_network is only shown even at level 2.
    /// </summary>
    [Theory]
    [InlineData(DeviceRole.AdminPC, 2, "quarantine_file", 1, 1, 0, Decision.UserConfirm)]
    [InlineData(DeviceRole.AdminPC, 1, "quarantine_file", 1, 1, 0, Decision.ShowOnly)]
    [InlineData(DeviceRole.AdminPC, 0, "quarantine_file", 1, 1, 0, Decision.Deny)]
    [InlineData(DeviceRole.AdminPC, 0, "notify", 1, 1, 0, Decision.ShowOnly)]
    [InlineData(DeviceRole.UserPC, 3, "quarantine_file", 1, 1, 0, Decision.ApprovalRequired)]
    [InlineData(DeviceRole.AdminPC, 2, "quarantine_file", 1, 1, 3, Decision.Deny)]
    [InlineData(DeviceRole.AdminPC, 2, "terminate_process", 1, 2, 0, Decision.ShowOnly)]
    [InlineData(DeviceRole.AdminPC, 2, "terminate_process", 2, 2, 0, Decision.UserConfirm)]
    [InlineData(DeviceRole.AdminPC, 2, "isolate_network", 2, 2, 0, Decision.ShowOnly)]
    public void Policy_DecidesByRoleLevelAndEvidence(DeviceRole role, int level, string action, int evidence, int runs, int recent, Decision expected)
    {
        // Math.Min caps the AdminPC level at 2, so the level 3 row takes effect only on the
        // UserPC, where it yields ApprovalRequired.
        var s = new AiSettings { Enabled = true, Provider = AiSettings.ProviderLocal, Model = "m", AutonomyUserPc = level,
                                 AutonomyAdminPc = Math.Min(level, 2), ProcessTermination = AiSettings.TermConfirm };
        // Evidence ids E-1 to E-n serve both as the ids the finding cites and as the known set the
        // parser accepts.
        var ids = Enumerable.Range(1, evidence).Select(i => "E-" + i).ToHashSet();
        // In the $$ raw string, double braces interpolate and single braces stay JSON; with two
        // evidence ids the array reads ["E-1","E-2"].
        var json = $$"""{"title":"t","category":"execution","severity":"high","confidence":0.9,"summary":"s","evidence_ids":[{{string.Join(",", ids.Select(i => $"\"{i}\""))}}],"actions":[{"type":"{{action}}","target":"/tmp/x","rationale":"r"}]}""";
        var f = FindingSchema.Parse(json, ids).Finding!;

        // A finding with one action yields one decision, so Single also checks that no decision is
        // added or dropped.
        Assert.Equal(expected, PolicyEngine.Decide(f, s, new PolicyContext(role, recent, false, runs)).Single().Decision);
        // With the kill switch on, the same finding is denied for every action except notify,
        // which stays show-only whatever the role or level.
        s.KillSwitch = true;
        Assert.Equal(action == "notify" ? Decision.ShowOnly : Decision.Deny, PolicyEngine.Decide(f, s, new(role, recent, false, runs)).Single().Decision);
    }

    /// <summary>
    /// Only a role naming UserPC, in any letter case, gives UserPC; an unknown role, text that is
    /// not JSON or a missing file all fall back to AdminPC.
    /// </summary>
    [Theory]
    [InlineData("""{"role":"UserPC"}""", DeviceRole.UserPC)]
    [InlineData("""{"role":"userpc"}""", DeviceRole.UserPC)]
    [InlineData("""{"role":"Server"}""", DeviceRole.AdminPC)]
    [InlineData("kein json", DeviceRole.AdminPC)]
    [InlineData(null, DeviceRole.AdminPC)]
    public void RoleStore_ReadsUserPcOrFallsBackToAdminPc(string? file, DeviceRole expected)
        => Assert.Equal(expected, RoleStore.Read(file is null ? _t["none.json"] : _t.Write("role.json", file)));

    /// <summary>
    /// Loopback is accepted by IPv4, IPv6 or the localhost name; a LAN address or a file URL gives
    /// one error each, and so do raw payloads even on loopback.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:11434", false, 0)]
    [InlineData("http://[::1]:11434", false, 0)]
    [InlineData("http://localhost:11434", false, 0)]
    [InlineData("http://10.0.0.5:11434", false, 1)]
    [InlineData("file:///etc/passwd", false, 1)]
    [InlineData("http://127.0.0.1:11434", true, 1)]
    public void Validator_WantsLoopbackOllamaAndNoRawPayloads(string url, bool raw, int errors)
    {
        var s = new AiSettings { Enabled = true, Provider = AiSettings.ProviderLocal, Model = "m", OllamaUrl = url, SendRawPayloads = raw, AutonomyAdminPc = 2 };
        Assert.Equal(errors, AiSettingsValidator.Validate(s).Count);
        // Any validation error drops the effective level to 0; otherwise the configured level 2
        // stands.
        Assert.Equal(errors == 0 ? 2 : 0, AiPolicy.EffectiveLevel(s, DeviceRole.AdminPC));
    }

    [Fact]
    public void Pseudonymizer_ReplacesPersonalData_AndResolvesItsTokens()
    {
        var p = new Pseudonymizer(Pseudonymizer.NewKey(), new LocalContext("anna", "PC1", "FIRMA"));
        // The input holds every kind of personal data: the context names, a mail address, an IP, a
        // user profile path, a password value and a URL query.
        var s = p.Scrub(@"anna auf PC1 (FIRMA) an bob@firma.de von 192.168.1.20: C:\Users\anna\x.exe password=geheim123 https://h.de/p?t=1");

        foreach (var plain in new[] { "anna", "PC1", "FIRMA", "bob@firma.de", "192.168.1.20", "geheim123", "t=1" })
            Assert.DoesNotContain(plain, s);
        Assert.Contains("password=[GEHEIM]", s);
        Assert.Contains("https://h.de/p?[ENTFERNT]", s);
        // Resolve turns the tokens back into the originals but leaves the fixed markers, so the
        // password value and the query stay gone.
        Assert.Equal(@"anna auf PC1 (FIRMA) an bob@firma.de von 192.168.1.20: C:\Users\anna\x.exe password=[GEHEIM] https://h.de/p?[ENTFERNT]", p.Resolve(s));
        // A token-shaped string this pseudonymiser never issued passes through Resolve unchanged.
        Assert.Equal("USR-00000000 bleibt", p.Resolve("USR-00000000 bleibt"));
    }
}
