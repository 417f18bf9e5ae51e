/*
 * Builds, checks and applies portable settings profiles. Export copies the values of the chosen
 * groups from AppSettings, plus the compliance policy if asked, into a JSON payload, wraps it in
 * an envelope and can sign the exact payload text. Load parses an envelope, rebuilds the payload
 * and rates the signature against a list of trusted keys. Diff checks every known value and lists
 * only the real changes. Apply calls Diff before it writes anything. Backup writes the current
 * state through Export, and LatestBackup finds the newest such file.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SecManager.Core.Ai;
using SecManager.Core.Compliance;
using SecManager.Core.Pdf;

namespace SecManager.Core.Policy;

/// <summary>
/// Erstellt, prüft und wendet Sicherheitsrichtlinien-Profile an (.secprofile).
/// Der Dateiumschlag ist ein JSON-Objekt mit „format“, „payload“ (das eigentlich Signierte als
/// wörtlich erhaltener Rohtext) und optionaler „signature“ (ES256).
/// </summary>
public sealed class ProfileService
{
    /// <summary>
    /// Backup uses this extension in its file names, and Backup and LatestBackup both use it in
    /// their search pattern.
    /// </summary>
    public const string FileExtension = ".secprofile";
    /// <summary>
    /// Load rejects any envelope whose "format" string is not exactly this value.
    /// </summary>
    public const string Format = "secprofile/1";
    /// <summary>
    /// 1,048,576 is 1024 × 1024. Load compares it with the length of the file text before it parses
    /// anything.
    /// </summary>
    public const long MaxFileBytes = 1_048_576;

    /// <summary>
    /// Writing skips nulls, so when compliance is not exported the "compliance" property is left
    /// out of the payload.
    /// </summary>
    static readonly JsonSerializerOptions WriteOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// Reading ignores case, so the camelCase names written by WriteOpts bind to the PascalCase
    /// properties. A null where the types allow none is a malformed file, like a wrong type.
    /// </summary>
    static readonly JsonSerializerOptions ReadOpts = new() { PropertyNameCaseInsensitive = true, RespectNullableAnnotations = true };

    // --- Gruppen (für den Exportumfang) --------------------------------------------------------

    public const string GMonitor = "Überwachung";
    /// <summary>
    /// These group labels decide which Defs Export takes for each ExportOptions flag, and they also
    /// fill the Group field of each ProfileChange.
    /// </summary>
    public const string GNotify = "Benachrichtigungen";
    public const string GSiem = "SIEM";
    public const string GHeartbeat = "Heartbeat";
    public const string GCompliance = "Compliance";
    public const string GAi = "KI";

    // --- Einstellungsregistrierung -------------------------------------------------------------

    enum Kind { Bool, Int, Text, Texts }

    /// <summary>
    /// One registry entry per exportable setting. Get reads the live value and Set writes a JSON
    /// value. Check returns an error text, or null when the value is fine; a null Check means the
    /// value is taken unchecked. Sensitive and Protective flags are passed on to ProfileChange.
    /// </summary>
    sealed record Def(string Key, string Label, string Group, Kind Kind,
        Func<AppSettings, object?> Get, Action<AppSettings, JsonElement> Set,
        Func<JsonElement, string?>? Check = null, bool Sensitive = false, bool Protective = false);

    /// <summary>
    /// Accepts only a JSON number that fits an Int32 and lies within the inclusive bounds. For
    /// example, 1.5 fails TryGetInt32, and 0 fails for the 1..65535 port.
    /// </summary>
    static string? Range(JsonElement e, int min, int max, string what)
        => e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n) && n >= min && n <= max
            ? null : $"{what} muss zwischen {min} und {max} liegen.";

    /// <summary>
    /// An empty string passes, and so does an absolute URI whose scheme is http or https. Relative
    /// paths and other schemes such as ftp are rejected.
    /// </summary>
    static string? Url(JsonElement e, string what)
        => e.ValueKind == JsonValueKind.String && (e.GetString() == ""
            || (Uri.TryCreate(e.GetString(), UriKind.Absolute, out var u)
                && (u.Scheme == "http" || u.Scheme == "https")))
            ? null : what + " muss leer oder eine http(s)-Adresse sein.";

    /// <summary>
    /// The match is exact and case-sensitive, so "cef" fails where "CEF" is allowed.
    /// </summary>
    static string? OneOf(JsonElement e, string what, params string[] allowed)
        => e.ValueKind == JsonValueKind.String && allowed.Contains(e.GetString()!)
            ? null : what + " muss einer von " + string.Join(", ", allowed) + " sein.";

    /// <summary>
    /// Shorthand for a boolean setting. Its check accepts only JSON true or false, so a quoted
    /// "true" or a number is rejected.
    /// </summary>
    static Def B(string key, string label, string group,
        Func<AppSettings, bool> get, Action<AppSettings, bool> set,
        bool sensitive = false, bool protective = false)
        => new(key, label, group, Kind.Bool, s => get(s), (s, e) => set(s, e.GetBoolean()),
               e => e.ValueKind is JsonValueKind.True or JsonValueKind.False ? null : label + " muss „true“ oder „false“ sein.",
               sensitive, protective);

    /// <summary>
    /// Expands %VAR% environment references. Set, the watchFolders check and ShowJson all apply it,
    /// so the rootedness test and the stored values both use the expanded path.
    /// </summary>
    static string Expand(string p) => Environment.ExpandEnvironmentVariables(p);

    /// <summary>
    /// Diff and Apply walk this array in order, so the change list follows it. Keys found in a
    /// profile but missing here are never applied.
    /// </summary>
    static readonly Def[] Defs =
    [
        // Überwachung
        B("monitorEnabled", "Dauerhafte Überwachung", GMonitor, s => s.MonitorEnabled, (s, v) => s.MonitorEnabled = v,
          sensitive: false, protective: true),
        new("integrityIntervalMinutes", "Integritätsprüfung alle … Min.", GMonitor, Kind.Int,
            s => s.IntegrityIntervalMinutes, (s, e) => s.IntegrityIntervalMinutes = e.GetInt32(), e => Range(e, 5, 1440, "Intervall")),
        B("downloadScanEnabled", "Downloadordner prüfen", GMonitor, s => s.DownloadScanEnabled, (s, v) => s.DownloadScanEnabled = v, protective: true),
        B("autoUpdateSignatures", "Signaturen automatisch aktualisieren", GMonitor, s => s.AutoUpdateSignatures, (s, v) => s.AutoUpdateSignatures = v, protective: true),
        new("signatureUpdateHours", "Signatur-Update alle … Std.", GMonitor, Kind.Int,
            s => s.SignatureUpdateHours, (s, e) => s.SignatureUpdateHours = e.GetInt32(), e => Range(e, 1, 168, "Intervall")),
        B("defenderSecondOpinion", "Zweite Meinung (Defender)", GMonitor, s => s.DefenderSecondOpinion, (s, v) => s.DefenderSecondOpinion = v),
        B("usbWatchEnabled", "USB-Laufwerke melden", GMonitor, s => s.UsbWatchEnabled, (s, v) => s.UsbWatchEnabled = v, protective: true),
        B("usbAutoScan", "USB-Laufwerke sofort prüfen", GMonitor, s => s.UsbAutoScan, (s, v) => s.UsbAutoScan = v, protective: true),
        B("ransomwareWatch", "Ransomware-Warnung", GMonitor, s => s.RansomwareWatch, (s, v) => s.RansomwareWatch = v, protective: true),
        new("watchFolders", "Überwachte Ordner", GMonitor, Kind.Texts,
            s => s.WatchFolders, (s, e) => s.WatchFolders = e.EnumerateArray().Select(x => Expand(x.GetString()!)).ToList(),
            e => e.ValueKind == JsonValueKind.Array && e.GetArrayLength() <= 20
                && e.EnumerateArray().All(x => x.ValueKind == JsonValueKind.String && Path.IsPathRooted(Expand(x.GetString()!)))
                    ? null : "Überwachte Ordner müssen vollständige Pfade sein (höchstens 20)."),
        // Benachrichtigungen
        B("notify.popups", "Popups anzeigen", GNotify, s => s.Notify.Popups, (s, v) => s.Notify.Popups = v),
        B("notify.security", "Sicherheitswarnungen", GNotify, s => s.Notify.Security, (s, v) => s.Notify.Security = v, protective: true),
        B("notify.status", "Statushinweise", GNotify, s => s.Notify.Status, (s, v) => s.Notify.Status = v),
        B("notify.report", "Wochenbericht", GNotify, s => s.Notify.Report, (s, v) => s.Notify.Report = v),
        B("notify.tips", "Sicherheitstipps", GNotify, s => s.Notify.Tips, (s, v) => s.Notify.Tips = v),
        B("notify.promo", "Premium-Hinweise", GNotify, s => s.Notify.Promo, (s, v) => s.Notify.Promo = v),
        // SIEM
        B("siem.enabled", "SIEM-Weiterleitung", GSiem, s => s.Siem.Enabled, (s, v) => s.Siem.Enabled = v, sensitive: true),
        new("siem.mode", "SIEM: Übertragungsweg", GSiem, Kind.Text, s => s.Siem.Mode, (s, e) => s.Siem.Mode = e.GetString()!, e => OneOf(e, "Übertragungsweg", SiemSettings.Modes), true),
        new("siem.host", "SIEM: Host", GSiem, Kind.Text, s => s.Siem.Host, (s, e) => s.Siem.Host = e.GetString()!,
            e => e.ValueKind == JsonValueKind.String && e.GetString() is { Length: <= 255 } h && !h.Any(char.IsWhiteSpace) ? null : "Host ist ungültig.", true),
        new("siem.port", "SIEM: Port", GSiem, Kind.Int, s => s.Siem.Port, (s, e) => s.Siem.Port = e.GetInt32(), e => Range(e, 1, 65535, "Port"), true),
        new("siem.format", "SIEM: Format", GSiem, Kind.Text, s => s.Siem.Format, (s, e) => s.Siem.Format = e.GetString()!, e => OneOf(e, "Format", "CEF", "RFC5424")),
        new("siem.url", "SIEM: URL", GSiem, Kind.Text, s => s.Siem.Url, (s, e) => s.Siem.Url = e.GetString()!, e => Url(e, "URL"), true),
        new("siem.minLevel", "SIEM: Mindeststufe", GSiem, Kind.Text, s => s.Siem.MinLevel, (s, e) => s.Siem.MinLevel = e.GetString()!, e => OneOf(e, "Mindeststufe", "Info", "Warning", "Critical")),
        // Heartbeat
        B("heartbeat.enabled", "Heartbeat", GHeartbeat, s => s.HeartbeatEnabled, (s, v) => s.HeartbeatEnabled = v, sensitive: true),
        new("heartbeat.url", "Heartbeat: URL", GHeartbeat, Kind.Text, s => s.HeartbeatUrl, (s, e) => s.HeartbeatUrl = e.GetString()!, e => Url(e, "URL"), true),
        new("heartbeat.minutes", "Heartbeat: alle … Min.", GHeartbeat, Kind.Int, s => s.HeartbeatMinutes, (s, e) => s.HeartbeatMinutes = e.GetInt32(), e => Range(e, 1, 1440, "Intervall")),
        // KI
        B("ai.enabled", "KI-Funktion", GAi, s => s.Ai.Enabled, (s, v) => s.Ai.Enabled = v, sensitive: true),
        new("ai.provider", "KI: Anbieter", GAi, Kind.Text, s => s.Ai.Provider, (s, e) => s.Ai.Provider = e.GetString()!, e => OneOf(e, "Anbieter", AiSettings.Providers), true),
        new("ai.model", "KI: Modell", GAi, Kind.Text, s => s.Ai.Model, (s, e) => s.Ai.Model = e.GetString()!,
            e => e.ValueKind == JsonValueKind.String && e.GetString() is { Length: <= 100 } m && !m.Any(char.IsControl) ? null : "Modellname ist ungültig.", true),
        new("ai.ollamaUrl", "KI: Ollama-Adresse", GAi, Kind.Text, s => s.Ai.OllamaUrl, (s, e) => s.Ai.OllamaUrl = e.GetString()!,
            e => e.ValueKind == JsonValueKind.String && AiSettingsValidator.IsLoopbackUrl(e.GetString()) ? null : "Ollama-Adresse muss auf diesen Rechner zeigen.", true),
        new("ai.autonomyUserPc", "KI: Autonomiestufe Benutzer-PC", GAi, Kind.Int, s => s.Ai.AutonomyUserPc, (s, e) => s.Ai.AutonomyUserPc = e.GetInt32(), e => Range(e, 0, 3, "Autonomiestufe Benutzer-PC"), true),
        new("ai.autonomyAdminPc", "KI: Autonomiestufe Admin-PC", GAi, Kind.Int, s => s.Ai.AutonomyAdminPc, (s, e) => s.Ai.AutonomyAdminPc = e.GetInt32(), e => Range(e, 0, 2, "Autonomiestufe Admin-PC"), true),
        new("ai.processTermination", "KI: Prozesse beenden", GAi, Kind.Text, s => s.Ai.ProcessTermination, (s, e) => s.Ai.ProcessTermination = e.GetString()!, e => OneOf(e, "Prozess-Modus", AiSettings.TerminationModes), true),
        new("ai.minConfidence", "KI: Mindest-Konfidenz", GAi, Kind.Text, s => s.Ai.MinConfidence, (s, e) => s.Ai.MinConfidence = e.GetDouble(),
            e => e.ValueKind == JsonValueKind.Number && e.GetDouble() is >= 0.5 and <= 1.0 ? null : "Mindest-Konfidenz muss zwischen 0,5 und 1,0 liegen."),
        new("ai.maxActionsPer15Min", "KI: Maßnahmen je 15 Min.", GAi, Kind.Int, s => s.Ai.MaxActionsPer15Min, (s, e) => s.Ai.MaxActionsPer15Min = e.GetInt32(), e => Range(e, 1, 10, "Maßnahmen je 15 Min.")),
        new("ai.monthlyBudgetEur", "KI: Monatsbudget (EUR)", GAi, Kind.Int, s => (int)s.Ai.MonthlyBudgetEur, (s, e) => s.Ai.MonthlyBudgetEur = e.GetInt32(), e => Range(e, 0, 100000, "Monatsbudget")),
        B("ai.killSwitch", "KI: Notaus", GAi, s => s.Ai.KillSwitch, (s, v) => s.Ai.KillSwitch = v, sensitive: true),
        new("ai.retentionDays", "KI: Aufbewahrung Protokoll (Tage)", GAi, Kind.Int, s => s.Ai.RetentionDays, (s, e) => s.Ai.RetentionDays = e.GetInt32(), e => Range(e, 7, 3650, "Aufbewahrung")),
        new("ai.maxCloudCallsPerHour", "KI: Cloud-Aufrufe je Stunde", GAi, Kind.Int, s => s.Ai.MaxCloudCallsPerHour, (s, e) => s.Ai.MaxCloudCallsPerHour = e.GetInt32(), e => Range(e, 1, 600, "Cloud-Aufrufe je Stunde")),
    ];

    /// <summary>
    /// Each group maps to its setting keys, built from Defs so the two cannot drift apart.
    /// Compliance has no entry because it is carried as a whole policy, not as keys.
    /// </summary>
    static readonly Dictionary<string, string[]> Groups = new()
    {
        [GMonitor] = [.. Defs.Where(d => d.Group == GMonitor).Select(d => d.Key)],
        [GNotify] = [.. Defs.Where(d => d.Group == GNotify).Select(d => d.Key)],
        [GSiem] = [.. Defs.Where(d => d.Group == GSiem).Select(d => d.Key)],
        [GHeartbeat] = [.. Defs.Where(d => d.Group == GHeartbeat).Select(d => d.Key)],
        [GAi] = [.. Defs.Where(d => d.Group == GAi).Select(d => d.Key)],
    };

    /// <summary>
    /// Renders a live setting value as display text. Diff compares this text with the ShowJson text
    /// of the incoming value, so the two must produce the same text for equal values.
    /// </summary>
    static string Show(object? v) => v switch
    {
        null => "–",
        bool b => b ? "an" : "aus",
        double d => d.ToString(CultureInfo.InvariantCulture),
        IEnumerable<string> list => list.Any() ? string.Join("; ", list) : "(keine)",
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// JSON counterpart of Show. Booleans become "an"/"aus", and lists are expanded and joined the
    /// same way. Other kinds use the element's own text: a string yields its value, and a number
    /// yields its raw text. A profile value written as 0.80 therefore shows as a change against a
    /// live 0.8.
    /// </summary>
    static string ShowJson(Def d, JsonElement e) => d.Kind switch
    {
        Kind.Bool => e.ValueKind == JsonValueKind.True ? "an" : "aus",
        Kind.Texts => e.ValueKind == JsonValueKind.Array
            ? Show(e.EnumerateArray().Select(x => Expand(x.GetString() ?? "")).ToList()) : e.ToString(),
        _ => e.ToString(),
    };

    // --- Ausstellen ----------------------------------------------------------------------------

    public string Export(AppSettings settings, CompliancePolicy policy, ExportOptions o, string? privatePem = null)
    {
        // Keys come from the registry, so a payload holds only known settings.
        var values = new Dictionary<string, object?>();
        // Pairs each ExportOptions flag with its group. A group is exported completely or not at
        // all.
        foreach (var (enabled, group) in new[]
        {
            (o.Monitoring, GMonitor), (o.Notifications, GNotify), (o.Siem, GSiem),
            (o.Heartbeat, GHeartbeat), (o.Ai, GAi),
        })
        {
            if (!enabled) continue;
            foreach (var d in Defs.Where(d => d.Group == group)) values[d.Key] = d.Get(settings);
        }

        // The payload is serialized once, and this exact string is both embedded in the envelope
        // and signed. The Created time is local time.
        var payload = JsonSerializer.Serialize(new
        {
            Meta = new { o.Name, o.Description, o.Issuer, Created = DateTime.Now, Version = 1 },
            Settings = values,
            Compliance = o.Compliance ? policy : null,
        }, WriteOpts);

        // The envelope is built by hand so the payload text appears byte for byte as it was
        // signed. Re-serializing the envelope could change whitespace and break verification.
        var sb = new StringBuilder();
        sb.Append("{\n  \"format\": \"").Append(Format).Append("\",\n  \"payload\": ").Append(payload);
        if (privatePem is not null)
        {
            // The public key is derived from the private PEM and carried in the signature block,
            // so Load can verify it without holding the key beforehand.
            var pub = ProfileSigner.PublicKeyFromPrivate(privatePem);
            var sig = new ProfileSignatureData(ProfileSigner.Algorithm, ProfileSigner.KeyId(pub), ProfileSigner.Sign(payload, privatePem), pub);
            sb.Append(",\n  \"signature\": ").Append(JsonSerializer.Serialize(sig, WriteOpts));
        }
        return sb.Append("\n}\n").ToString();
    }

    // --- Prüfen --------------------------------------------------------------------------------

    public LoadedProfile Load(string fileText, IEnumerable<TrustedKey> trusted)
    {
        // The check runs on the string length, before parsing, so oversized input never reaches
        // the parser.
        if (fileText.Length > MaxFileBytes) throw new ProfileException("Die Profildatei ist zu groß.");
        JsonDocument doc;
        // Syntax errors become a ProfileException, so callers only need to handle that one type.
        try { doc = JsonDocument.Parse(fileText); }
        catch (JsonException) { throw new ProfileException("Das ist keine gültige Profildatei."); }
        using (doc)
        {
            var root = doc.RootElement;
            // The root must be an object with "format" exactly equal to Format. A missing,
            // non-string or other value gives the same error.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("format", out var fm) || fm.ValueKind != JsonValueKind.String || fm.GetString() != Format)
                throw new ProfileException("Unbekanntes Dateiformat (erwartet „" + Format + "“).");
            if (!root.TryGetProperty("payload", out var payloadEl) || payloadEl.ValueKind != JsonValueKind.Object)
                throw new ProfileException("Die Profildatei enthält keinen Inhalt.");
            // The raw text of the payload element is what the signature is checked against, and it
            // is kept on the result as RawPayload.
            var raw = payloadEl.GetRawText();
            ProfilePayload payload;
            // A JSON null payload makes Deserialize return null, which throws its own
            // ProfileException. That exception is not a JsonException, so it passes the catch
            // unchanged.
            try { payload = JsonSerializer.Deserialize<ProfilePayload>(payloadEl, ReadOpts) ?? throw new ProfileException("Die Profildatei ist leer."); }
            catch (JsonException) { throw new ProfileException("Der Inhalt der Profildatei ist fehlerhaft."); }

            ProfileSignatureData? sig = null;
            var status = SignatureStatus.Unsigned;
            string? signer = null;
            // No "signature" property, or one that is not an object, leaves the status Unsigned.
            if (root.TryGetProperty("signature", out var sigEl) && sigEl.ValueKind == JsonValueKind.Object)
            {
                // A signature object that does not read as one counts as invalid, like a null one.
                try { sig = JsonSerializer.Deserialize<ProfileSignatureData>(sigEl, ReadOpts); }
                catch (JsonException) { }
                // Invalid covers a signature block that fails to read, a wrong algorithm or a
                // failed verification. The signer is then left null.
                if (sig is null || sig.Alg != ProfileSigner.Algorithm || !ProfileSigner.Verify(raw, sig.Value, sig.PublicKey))
                    status = SignatureStatus.Invalid;
                else
                {
                    // Trust is an exact string match of the embedded public key against the
                    // trusted list. The first match supplies the signer name.
                    var known = trusted.FirstOrDefault(k => k.PublicKey == sig.PublicKey);
                    status = known is null ? SignatureStatus.ValidUnknownKey : SignatureStatus.ValidTrusted;
                    signer = known?.Name;
                }
            }

            var loaded = new LoadedProfile { Payload = payload, RawPayload = raw, Signature = sig, Status = status, SignerName = signer };
            // Unknown keys only produce warnings. Diff and Apply iterate Defs, so these keys are
            // never applied.
            foreach (var k in payload.Settings.Keys.Where(k => Defs.All(d => d.Key != k)))
                loaded.Warnings.Add($"Unbekannte Einstellung „{k}“ wird ignoriert.");
            return loaded;
        }
    }

    public List<ProfileChange> Diff(LoadedProfile p, AppSettings current, CompliancePolicy currentPolicy)
    {
        // Errors are collected over all keys before throwing, so one message lists every invalid
        // value.
        var errors = new List<string>();
        var changes = new List<ProfileChange>();
        foreach (var d in Defs.Where(d => p.Payload.Settings.ContainsKey(d.Key)))
        {
            var e = p.Payload.Settings[d.Key];
            var check = d.Check?.Invoke(e);
            // An invalid value is not compared, so it is never passed to ShowJson or Set.
            if (check is not null) { errors.Add(check); continue; }
            var before = Show(d.Get(current));
            var after = ShowJson(d, e);
            // Equal display texts count as no change. For example, a live MonitorEnabled of true
            // and a JSON true both render "an" and are skipped.
            if (before == after) continue;
            // A change counts as riskier only when a protective switch is set to false, for
            // example monitorEnabled going from "an" to "aus".
            var riskier = d.Protective && e.ValueKind == JsonValueKind.False;
            changes.Add(new ProfileChange(d.Key, d.Label, d.Group, before, after, d.Sensitive, riskier));
        }
        // Eigenständige KI-Strukturvalidierung: Aktivierung, Ollama, Autonomie, Prozessgrenzen,
        // Budget und Aufbewahrung nicht nur gemeinsam akzeptieren.
        if (errors.Count == 0 && Defs.Any(d => d.Group == GAi && p.Payload.Settings.ContainsKey(d.Key)))
        {
            // The cross-check runs only when every single check passed, so Set cannot fail on a
            // wrong JSON type. It writes into a clone of the current AI settings, so incoming AI
            // keys are checked together with the untouched live ones and the live settings stay
            // unchanged.
            var candidate = new AppSettings { Ai = current.Ai.Clone() };
            foreach (var d in Defs.Where(d => d.Group == GAi && p.Payload.Settings.ContainsKey(d.Key)))
                d.Set(candidate, p.Payload.Settings[d.Key]);
            errors.AddRange(AiSettingsValidator.Validate(candidate.Ai));
        }
        // The one-line policy summary is compared as a whole. Disabled checks are sorted first, so
        // a different order alone is not a change.
        static string Fmt(CompliancePolicy x) => $"{x.Name}; ohne {(x.DisabledChecks.Count == 0 ? "–" : string.Join(",", x.DisabledChecks.Order()))}; Sperre ≤ {x.MaxScreenLockSeconds}s, Admins ≤ {x.MaxLocalAdmins}, Updates ≤ {x.MaxUpdateAgeDays}d, Signaturen ≤ {x.MaxSignatureAgeDays}d";
        // Value errors stop the diff before the compliance comparison, so an invalid profile
        // yields no change list.
        if (errors.Count > 0) throw new ProfileException("Ungültige Werte im Profil:\n• " + string.Join("\n• ", errors));
        // More disabled checks than the current policy marks the compliance change as riskier.
        // Fewer or equal does not.
        if (p.Payload.Compliance is { } pol && Fmt(pol) != Fmt(currentPolicy))
            changes.Add(new ProfileChange("compliance", "Compliance-Richtlinie", GCompliance,
                Fmt(currentPolicy), Fmt(pol), false, pol.DisabledChecks.Count > currentPolicy.DisabledChecks.Count));
        return changes;
    }

    public int Apply(LoadedProfile p, AppSettings settings, ref CompliancePolicy policy)
    {
        // Diff runs first and throws on any invalid value, so nothing in settings or policy is
        // written unless every value passed its check.
        var changes = Diff(p, settings, policy);
        // Every present key is written, including ones whose display text was unchanged. Only the
        // returned count is limited to real changes.
        foreach (var d in Defs.Where(d => p.Payload.Settings.ContainsKey(d.Key)))
            d.Set(settings, p.Payload.Settings[d.Key]);
        // The policy is replaced as a whole when the profile carries one. Without one, the
        // caller's policy stays as it was.
        if (p.Payload.Compliance is not null) policy = p.Payload.Compliance;
        // Records the source and signature state of the last applied profile. An invalid signature
        // does not block applying, it is only noted here.
        settings.AppliedProfile = new AppliedProfileInfo
        {
            Name = p.Payload.Meta.Name, Issuer = p.Payload.Meta.Issuer, AppliedAt = DateTime.Now, Sha256 = p.Sha256,
            Signature = p.Status switch
            {
                SignatureStatus.ValidTrusted => "signiert, vertrauenswürdig" + (p.SignerName is null ? "" : " (" + p.SignerName + ")"),
                SignatureStatus.ValidUnknownKey => "signiert, Aussteller unbekannt",
                SignatureStatus.Invalid => "Signatur ungültig",
                _ => "nicht signiert",
            },
        };
        // Returns the number of changes Diff reported, not the number of keys written.
        return changes.Count;
    }

    /// <summary>Sichert den aktuellen Zustand mit Zeitstempel. Höchstens zehn Sicherungen bleiben erhalten.</summary>
    public string Backup(AppSettings settings, CompliancePolicy policy, string dir, string reason)
    {
        // The timestamp resolves to seconds, and the name starts with "sicherung-" so the cleanup
        // and LatestBackup patterns match it.
        Directory.CreateDirectory(dir);
        var path = PdfService.EnsureNew(Path.Combine(dir, $"sicherung-{DateTime.Now:yyyyMMdd-HHmmss}{FileExtension}"));
        // A backup exports every group and the compliance policy and is never signed, because no
        // private key is passed.
        File.WriteAllText(path, Export(settings, policy, new ExportOptions(
            "Sicherung vor " + reason, "Automatische Sicherung des vorherigen Zustands",
            Environment.MachineName, true, true, true, true, true, true)));
        // Files are sorted newest first by write time, and all but the first ten are deleted. The
        // new backup counts among the ten, so with eleven files the oldest one is removed.
        foreach (var old in new DirectoryInfo(dir).GetFiles("sicherung-*" + FileExtension)
                     .OrderByDescending(f => f.LastWriteTime).Skip(10))
            old.Delete();
        // Returns the path of the backup file written by this call.
        return path;
    }

    /// <summary>
    /// Returns null when the folder does not exist or holds no backups. Otherwise it returns the
    /// full path of the file with the latest write time, which need not be the newest name.
    /// </summary>
    public static string? LatestBackup(string dir)
        => Directory.Exists(dir)
            ? new DirectoryInfo(dir).GetFiles("sicherung-*" + FileExtension).OrderByDescending(f => f.LastWriteTime).FirstOrDefault()?.FullName
            : null;
}
