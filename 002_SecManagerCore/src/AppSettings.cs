using System.Text.Json;
using SecManager.Core.Ai;
using SecManager.Core.Backup;
using SecManager.Core.Deception;
using SecManager.Core.Detection;
using SecManager.Core.Notifications;
using SecManager.Core.Policy;

namespace SecManager.Core;

/// <summary>
/// The program's settings, saved as JSON to the file they were loaded from. The services read
/// them live; the views, profiles and the suite host write them.
/// </summary>
public sealed class AppSettings
{
    // Überwachung (Premium)
    public bool MonitorEnabled { get; set; }
    /// <summary>MonitorService never runs the check more often than every 5 minutes.</summary>
    public int IntegrityIntervalMinutes { get; set; } = 5;
    public bool DownloadScanEnabled { get; set; }
    public string DownloadFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    public bool AutoUpdateSignatures { get; set; } = true;
    public int SignatureUpdateHours { get; set; } = 4;
    /// <summary>Null: the downloader's default source.</summary>
    public string? MirrorUrl { get; set; }
    public bool DefenderSecondOpinion { get; set; }
    public bool UsbWatchEnabled { get; set; } = true;
    public bool UsbAutoScan { get; set; }
    public bool RansomwareWatch { get; set; } = true;
    public List<string> WatchFolders { get; set; } = new();

    // Heartbeat
    public bool HeartbeatEnabled { get; set; }
    public string HeartbeatUrl { get; set; } = "";
    public int HeartbeatMinutes { get; set; } = 5;
    /// <summary>Sent as the Authorization header when set.</summary>
    public string? HeartbeatToken { get; set; }

    // Richtlinien und Profile
    public string? PolicyPath { get; set; }
    public string? ProfileSyncPath { get; set; }
    public int ProfileSyncMinutes { get; set; } = 5;
    public bool RequireSignedProfiles { get; set; }
    /// <summary>Keys whose signed profiles count as trusted.</summary>
    public List<TrustedKey> TrustedKeys { get; set; } = new();
    /// <summary>The profile applied last; null until one is applied.</summary>
    public AppliedProfileInfo? AppliedProfile { get; set; }

    public SiemSettings Siem { get; set; } = new();
    public NotifySettings Notify { get; set; } = new();
    public AiSettings Ai { get; set; } = new();
    public BackupSettings Backup { get; set; } = new();
    public DeceptionSettings Deception { get; set; } = new();
    public DetectionSettings Detection { get; set; } = new();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SecManager", "settings.json");
    private string _path = DefaultPath;

    /// <summary>A missing, unreadable or malformed file gives the defaults, which Save then writes there.</summary>
    public static AppSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        AppSettings s;
        try { s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { s = new(); }
        s._path = path;
        return s;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(this, Json));
    }
}

/// <summary>Where and how SiemForwarder sends events.</summary>
public sealed class SiemSettings
{
    /// <summary>The transports SiemForwarder knows, by the exact names it switches on.</summary>
    public static readonly string[] Modes =
        ["Syslog (UDP)", "Syslog (TCP)", "Syslog (TLS)", "Splunk HEC", "Webhook (JSON)"];

    public bool Enabled { get; set; }
    public string Mode { get; set; } = Modes[0];
    public string Host { get; set; } = "";
    public int Port { get; set; } = 514;
    /// <summary>"CEF" or "RFC5424".</summary>
    public string Format { get; set; } = "CEF";
    public string Url { get; set; } = "";
    public string Token { get; set; } = "";
    /// <summary>"Info", "Warning", "Alert" or "Critical".</summary>
    public string MinLevel { get; set; } = "Warning";
}
