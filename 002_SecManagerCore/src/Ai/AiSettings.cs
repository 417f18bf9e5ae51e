/*
 * Holds the AI configuration with its allowed string values, checks it, and turns it into an
 * autonomy level. AiSettingsValidator.Validate collects one German message per broken rule, and
 * AiPolicy.EffectiveLevel treats any message as a reason to drop to level 0, so a value the
 * validator refuses never raises autonomy. DescribeChanges renders a field-by-field diff of two
 * instances as one string. RoleStore reads the device role from a JSON file and falls back to
 * AdminPC.
 */
namespace SecManager.Core.Ai;

using System.Net;

/// <summary>Local AI configuration. Stored in AppSettings.Ai.</summary>
public sealed class AiSettings
{
    public const string ProviderNone = "None";
    public const string ProviderLocal = "Local";
    public const string ProviderCloud = "Cloud";
    /// <summary>
    /// ProcessTermination must hold one of these two values. The validator checks it against
    /// TerminationModes, and AiPolicy.ProcessTerminationAutomatic compares it with TermConfirm.
    /// </summary>
    public const string TermConfirm = "confirm_with_criteria";
    public const string TermWarnDecide = "warn_and_decide";
    public const string FallbackRulesOnly = "rules_only";

    /// <summary>
    /// These are lookup tables for the validator. Contains compares exactly, so an unlisted value,
    /// or a listed one with different casing, is reported as invalid.
    /// </summary>
    public static readonly string[] Providers = { ProviderNone, ProviderLocal, ProviderCloud };
    public static readonly string[] TerminationModes = { TermConfirm, TermWarnDecide };

    public bool Enabled { get; set; }
    public string Provider { get; set; } = ProviderNone;
    public string Model { get; set; } = "";
    public string OllamaUrl { get; set; } = "http://127.0.0.1:11434";
    /// <summary>
    /// The validator refuses out-of-range levels, and any invalid setting makes EffectiveLevel
    /// return 0 rather than clamp.
    /// </summary>
    public int AutonomyUserPc { get; set; }     // 0..3
    public int AutonomyAdminPc { get; set; }    // 0..2
    public string ProcessTermination { get; set; } = TermWarnDecide;
    public double MinConfidence { get; set; } = 0.8;
    public int MaxActionsPer15Min { get; set; } = 3;
    public int MaxCloudCallsPerHour { get; set; } = 30;
    /// <summary>
    /// Zero, the default, passes validation; only negative budgets and prices are refused.
    /// </summary>
    public decimal MonthlyBudgetEur { get; set; }
    public decimal InputPricePerMTokEur { get; set; }
    public decimal OutputPricePerMTokEur { get; set; }
    public bool SendRawPayloads { get; set; }
    public bool KillSwitch { get; set; }
    public int RetentionDays { get; set; } = 90;
    public string Fallback { get; set; } = FallbackRulesOnly;

    /// <summary>
    /// MemberwiseClone copies every property, and all are strings or value types, so assigning on
    /// the clone leaves the source unchanged.
    /// </summary>
    public AiSettings Clone() => (AiSettings)MemberwiseClone();

    public static string DescribeChanges(AiSettings old, AiSettings now)
    {
        var l = new List<string>();
        // Adds an entry only when the two values differ under the type's default equality. For
        // example, Enabled going from false to true adds "Aktiv: False → True". Entries are joined
        // with "; ", giving an empty string when no compared field differs.
        void cmp<T>(string n, T a, T b) { if (!EqualityComparer<T>.Default.Equals(a, b)) l.Add($"{n}: {a} → {b}"); }
        cmp("Aktiv", old.Enabled, now.Enabled);
        cmp("Anbieter", old.Provider, now.Provider);
        cmp("Modell", old.Model, now.Model);
        cmp("Ollama-Adresse", old.OllamaUrl, now.OllamaUrl);
        cmp("Stufe Benutzer-PC", old.AutonomyUserPc, now.AutonomyUserPc);
        cmp("Stufe Admin-PC", old.AutonomyAdminPc, now.AutonomyAdminPc);
        cmp("Prozesse beenden", old.ProcessTermination, now.ProcessTermination);
        cmp("Mindest-Konfidenz", old.MinConfidence, now.MinConfidence);
        cmp("Maßnahmen/15 Min.", old.MaxActionsPer15Min, now.MaxActionsPer15Min);
        cmp("Cloud-Aufrufe/Std.", old.MaxCloudCallsPerHour, now.MaxCloudCallsPerHour);
        cmp("Budget EUR/Monat", old.MonthlyBudgetEur, now.MonthlyBudgetEur);
        cmp("Notaus", old.KillSwitch, now.KillSwitch);
        cmp("Aufbewahrung Tage", old.RetentionDays, now.RetentionDays);
        cmp("Preis Eingabe EUR/Mio.", old.InputPricePerMTokEur, now.InputPricePerMTokEur);
        cmp("Preis Ausgabe EUR/Mio.", old.OutputPricePerMTokEur, now.OutputPricePerMTokEur);
        return string.Join("; ", l);
    }
}

/// <summary>Validates AiSettings - works even when AI is disabled (bad values
/// that are saved while disabled still seep in later).</summary>
public static class AiSettingsValidator
{
    /// <summary>
    /// Runs every check rather than stopping at the first, so the caller gets all messages at once;
    /// an empty list means valid.
    /// </summary>
    public static List<string> Validate(AiSettings a)
    {
        var e = new List<string>();
        if (!AiSettings.Providers.Contains(a.Provider))
            e.Add("Anbieter muss None, Local oder Cloud sein.");
        if (a.Enabled && a.Provider == AiSettings.ProviderNone)
            e.Add("KI ist aktiv, aber kein Anbieter gewählt.");
        if (a.Enabled && a.Provider != AiSettings.ProviderNone && string.IsNullOrWhiteSpace(a.Model))
            e.Add("Kein Modell gewählt.");
        // Free text is treated as untrusted input everywhere (CLI, config imports, network):
        // a model name ends up in reports and exports, so control characters are refused.
        if (a.Model.Length > 100 || a.Model.Any(char.IsControl))
            e.Add("Modellname ungültig.");
        if (!IsLoopbackUrl(a.OllamaUrl))
            e.Add("Ollama-Adresse muss http(s) auf localhost/127.0.0.1/::1 zeigen.");
        if (a.AutonomyUserPc is < 0 or > 3) e.Add("Autonomiestufe Benutzer-PC: 0–3.");
        if (a.AutonomyAdminPc is < 0 or > 2) e.Add("Autonomiestufe Admin-PC: 0–2.");
        if (!AiSettings.TerminationModes.Contains(a.ProcessTermination))
            e.Add("Prozess-Beenden-Modus ungültig.");
        if (a.MinConfidence is < 0.5 or > 1.0) e.Add("Mindest-Konfidenz: 0,5–1,0.");
        if (a.MaxActionsPer15Min is < 1 or > 10) e.Add("Maßnahmen je 15 Min.: 1–10.");
        if (a.MaxCloudCallsPerHour is < 1 or > 600) e.Add("Cloud-Aufrufe je Stunde: 1–600.");
        if (a.InputPricePerMTokEur < 0 || a.OutputPricePerMTokEur < 0) e.Add("Preise dürfen nicht negativ sein.");
        if (a.MonthlyBudgetEur < 0) e.Add("Budget darf nicht negativ sein.");
        if (a.RetentionDays is < 7 or > 3650) e.Add("Aufbewahrung: 7–3650 Tage.");
        // SendRawPayloads and any Fallback other than rules_only are always refused, so each of
        // these settings has exactly one accepted value.
        if (a.SendRawPayloads) e.Add("Das Senden von Rohdaten ist nicht zulässig.");
        if (a.Fallback != AiSettings.FallbackRulesOnly) e.Add("Fallback muss rules_only sein.");
        return e;
    }

    public static bool IsLoopbackUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https")) return false;
        if (u.IsLoopback) return true;
        // Brackets are trimmed so an IPv6 host such as [::1] parses as an address.
        return IPAddress.TryParse(u.Host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip);
    }
}

/// <summary>Role decides how far autonomy may go.</summary>
public static class AiPolicy
{
    /// <summary>Max autonomy level allowed for the role — UserPC is hard-capped at 3:
    /// levels 4/5 need the privileged service (human approval, separate OS user).</summary>
    public static int MaxLevel(DeviceRole role) => role == DeviceRole.UserPC ? 3 : 2;

    /// <summary>Level actually in effect right now: configured level capped by role cap,
    /// forced to 0 by kill switch, disabled AI, or an implausible config.</summary>
    public static int EffectiveLevel(AiSettings a, DeviceRole role)
    {
        // These checks come before validation, so a disabled, kill-switched or provider-less
        // setting yields 0 at once.
        if (!a.Enabled || a.KillSwitch || a.Provider == AiSettings.ProviderNone) return 0;
        if (AiSettingsValidator.Validate(a).Count > 0) return 0;
        var configured = role == DeviceRole.UserPC ? a.AutonomyUserPc : a.AutonomyAdminPc;
        // The level comes from the field matching the role and is clamped to 0 through MaxLevel.
        // On a UserPC a configured 3 stays 3, while an AdminPC gets at most 2.
        return Math.Clamp(configured, 0, MaxLevel(role));
    }

    /// <summary>Process termination runs automatically only with "confirm_with_criteria";
    /// "warn_and_decide" must surface the proposal for every termination, never execute.</summary>
    public static bool ProcessTerminationAutomatic(AiSettings a) =>
        a.ProcessTermination == AiSettings.TermConfirm;
}

/// <summary>Role persistence (advisory only — see DeviceRole docs).</summary>
public static class RoleStore
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NEMESIS Shield", "role.json");

    /// <summary>
    /// Returns UserPC only when the file parses and its role property is the string UserPC in any
    /// casing. A missing file, unreadable JSON, another value or a non-string property yields
    /// AdminPC.
    /// </summary>
    public static DeviceRole Read(string? path = null)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path ?? DefaultPath));
            if (doc.RootElement.TryGetProperty("role", out var r) &&
                r.ValueKind == System.Text.Json.JsonValueKind.String &&
                string.Equals(r.GetString(), "UserPC", StringComparison.OrdinalIgnoreCase))
                return DeviceRole.UserPC;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or System.Text.Json.JsonException)
        { /* absent or unreadable = conservative default */ }
        return DeviceRole.AdminPC;
    }
}
