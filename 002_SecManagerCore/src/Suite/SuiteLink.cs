/*
 * Fetches settings from the suite host over a local named pipe and copies the recognized ones onto
 * an AppSettings instance. FetchSettings sends one JSON request line carrying the token and reads
 * one reply line. It returns a cloned "settings" object only when the reply has ok true, and null
 * otherwise. Apply walks that object's properties, and Set routes each known key through a typed
 * helper (B, I, T, C) that checks the JSON kind and range before calling the setter; unknown or
 * ill-typed keys are skipped and not counted.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace SecManager.Core.Suite;

/// <summary>
/// The TALVITIX security-suite host: how NEMESIS SHIELD asks the suite host
/// for the AppSettings it cares about, without taking a project reference.
/// Speaks newline-terminated UTF-8 JSON on a user-scoped named pipe.
/// Library-friendly: throws nothing — every failure is "no host" (null/0).
/// </summary>
public static class SuiteLink
{
    /// <summary>
    /// Connects to the suite host named by the env (TALVITIX_SUITE_PIPE /
    /// TALVITIX_SUITE_TOKEN, handed down at process spawn) and requests the
    /// settings this product may press. Null = no host / not authorized /
    /// wire error.
    /// </summary>
    public static JsonElement? FetchSettings()
        => FetchSettings(Environment.GetEnvironmentVariable("TALVITIX_SUITE_PIPE"),
                         Environment.GetEnvironmentVariable("TALVITIX_SUITE_TOKEN"));

    /// <summary>
    /// timeoutMs limits the wait for the pipe to accept the connection.
    /// </summary>
    public static JsonElement? FetchSettings(string? pipe, string? token, int timeoutMs = 3000)
    {
        if (string.IsNullOrEmpty(pipe) || string.IsNullOrEmpty(token)) return null;
        try
        {
            // CurrentUserOnly makes the client connect only to a pipe owned by the same user
            // account.
            using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut,
                                                         PipeOptions.CurrentUserOnly);
            client.Connect(timeoutMs);
            // No BOM, so the host's first byte is the JSON brace; AutoFlush pushes the request out
            // before ReadLine blocks, otherwise both ends would wait; "\n" matches the
            // newline-terminated protocol.
            var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(client, new UTF8Encoding(false));
            writer.WriteLine(JsonSerializer.Serialize(new { id = "settings.get", auth = token }));
            // A null line means the host closed the pipe without replying.
            var line = reader.ReadLine();
            if (line is null) return null;
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // If "ok" is present but not a boolean, GetBoolean throws InvalidOperationException,
            // which the catch turns into null.
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) return null;
            // Clone is required because doc is disposed on return; the clone stays valid after
            // that.
            return root.TryGetProperty("settings", out var settings)
                   && settings.ValueKind == JsonValueKind.Object
                ? settings.Clone() : null;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException
                                      or JsonException or UnauthorizedAccessException
                                      or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Applies the settings the host granted onto <paramref name="s"/>
    /// (validated; only known keys). Returns how many keys applied.
    /// </summary>
    public static int Apply(AppSettings s, JsonElement json)
    {
        // A non-object value, such as JSON null or an array, applies nothing and returns 0.
        if (json.ValueKind != JsonValueKind.Object) return 0;
        var applied = 0;
        // Example: {"MonitorEnabled":true,"Siem.Port":70000,"Foo":1} returns 1, because the port
        // is out of range and Foo is unknown; a duplicated valid key is applied and counted each
        // time, so the last one wins.
        foreach (var prop in json.EnumerateObject())
            if (Set(s, prop.Name, prop.Value)) applied++;
        return applied;
    }

    /// <summary>
    /// Key matching is case-sensitive, and dotted names address the nested Siem settings as flat
    /// keys.
    /// </summary>
    private static bool Set(AppSettings s, string key, JsonElement v) => key switch
    {
        "MonitorEnabled"          => B(v, x => s.MonitorEnabled = x),
        "IntegrityIntervalMinutes"=> I(v, 5, 1440, x => s.IntegrityIntervalMinutes = x),
        "DownloadScanEnabled"     => B(v, x => s.DownloadScanEnabled = x),
        "DefenderSecondOpinion"   => B(v, x => s.DefenderSecondOpinion = x),
        "AutoUpdateSignatures"    => B(v, x => s.AutoUpdateSignatures = x),
        "SignatureUpdateHours"    => I(v, 1, 168, x => s.SignatureUpdateHours = x),
        "UsbWatchEnabled"         => B(v, x => s.UsbWatchEnabled = x),
        "UsbAutoScan"             => B(v, x => s.UsbAutoScan = x),
        "RansomwareWatch"         => B(v, x => s.RansomwareWatch = x),
        "HeartbeatEnabled"        => B(v, x => s.HeartbeatEnabled = x),
        "HeartbeatUrl"            => T(v, x => s.HeartbeatUrl = x ?? ""),
        "HeartbeatMinutes"        => I(v, 1, 1440, x => s.HeartbeatMinutes = x),
        "PolicyPath"              => T(v, x => s.PolicyPath = string.IsNullOrWhiteSpace(x) ? null : x),
        "ProfileSyncPath"         => T(v, x => s.ProfileSyncPath = string.IsNullOrWhiteSpace(x) ? null : x),
        "ProfileSyncMinutes"      => I(v, 5, 1440, x => s.ProfileSyncMinutes = x),
        "RequireSignedProfiles"   => B(v, x => s.RequireSignedProfiles = x),
        "Siem.Enabled"   => B(v, x => s.Siem.Enabled = x),
        "Siem.Mode"      => C(v, SiemSettings.Modes, x => s.Siem.Mode = x),
        "Siem.Host"      => T(v, x => s.Siem.Host = x ?? ""),
        "Siem.Port"      => I(v, 1, 65535, x => s.Siem.Port = x),
        "Siem.Format"    => C(v, new[] { "CEF", "RFC5424" }, x => s.Siem.Format = x),
        "Siem.Url"       => T(v, x => s.Siem.Url = x ?? ""),
        "Siem.MinLevel"  => C(v, new[] { "Info", "Warning", "Critical" }, x => s.Siem.MinLevel = x),
        _ => false,
    };

    private static bool B(JsonElement v, Action<bool> set)
    {
        if (v.ValueKind is JsonValueKind.True or JsonValueKind.False)
        { set(v.GetBoolean()); return true; }
        return false;
    }

    private static bool I(JsonElement v, int min, int max, Action<int> set)
    {
        // TryGetInt32 rejects fractions such as 3.5, and the bounds are inclusive:
        // HeartbeatMinutes 1440 passes, 0 fails.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && n >= min && n <= max)
        { set(n); return true; }
        return false;
    }

    private static bool T(JsonElement v, Action<string?> set)
    {
        // An empty string is accepted; the path setters turn blank text into null, and the text
        // setters keep it as "".
        if (v.ValueKind == JsonValueKind.String) { set(v.GetString() ?? ""); return true; }
        return false;
    }

    private static bool C(JsonElement v, string[] allowed, Action<string?> set)
    {
        // Contains compares exactly, so "cef" is rejected for Siem.Format.
        if (v.ValueKind == JsonValueKind.String && allowed.Contains(v.GetString()))
        { set(v.GetString()); return true; }
        return false;
    }
}
