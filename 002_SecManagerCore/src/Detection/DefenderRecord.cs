/*
 * Reads Windows Defender state and detection history by running PowerShell scripts through
 * Util.Ps.Run, which returns a success flag and JSON text, and maps that JSON onto immutable
 * records. GetStatus and GetDetections build scripts that project Defender objects onto short
 * keys. The static Parse methods read those keys and fall back to Unknown or an empty list on
 * failed runs, empty output or malformed JSON. DefenderDetection then derives whether a find was
 * handled and a German outcome label.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SecManager.Core.Detection;

/// <summary>Zustand des Windows-Defenders (MpComputerStatus)</summary>
public sealed record DefenderStatus(
    bool Known, bool RealTime, bool ServiceEnabled, bool Antivirus,
    bool Tamper, int SignatureAgeDays, string Mode)
{
    /// <summary>
    /// Known is false here, so Active is false for this instance whatever the other fields hold.
    /// </summary>
    public static readonly DefenderStatus Unknown = new(false, false, false, false, false, 0, "");

    /// <summary>Defender aktiv im Normalmodus?</summary>
    public bool Active => Known && RealTime && Antivirus && Mode.Equals("Normal", StringComparison.OrdinalIgnoreCase);
}

public sealed record DefenderResource(string Kind, string Path, string? Url);

/// <summary>Historie einer Malware-Erkennung (MpThreatDetection) mit verknuepftem Threat-Namen</summary>
public sealed record DefenderDetection(
    string Id, string ThreatName, DateTime Time, string? Process,
    bool ActionSuccess, int CleaningAction, int ExecutionStatus,
    IReadOnlyList<DefenderResource> Resources)
{
    /// <summary>CleaningAction: 1 Cleaned, 2 Quarantined, 3 Removed</summary>
    public bool Handled => ActionSuccess && (CleaningAction is 1 or 2 or 3 or 10 || ExecutionStatus == 1);

    /// <summary>
    /// The checks run in order: unhandled first, then CleaningAction 2 or 3, then ExecutionStatus
    /// 1. For example, a successful CleaningAction 1 or 10 with ExecutionStatus 0 yields
    /// "bereinigt".
    /// </summary>
    public string Outcome => !Handled ? "NICHT behandelt"
        : CleaningAction == 2 ? "in Quarantäne"
        : CleaningAction == 3 ? "entfernt"
        : ExecutionStatus == 1 ? "blockiert" : "bereinigt";
}

/// <summary>Woher Zustand und Funde von Defender kommen (Windows: PowerShell, sonst <see cref="NoDefender"/>).</summary>
public interface IDefenderSource
{
    DefenderStatus GetStatus();
    List<DefenderDetection> GetDetections(DateTime since);
}

public sealed class PowerShellDefenderSource : IDefenderSource
{
    public DefenderStatus GetStatus()
    {
        // Each property is cast and renamed to the short key that ParseStatus looks up. With
        // SilentlyContinue, a failing cmdlet yields empty output, which ParseStatus maps to
        // Unknown.
        var (ok, json) = Util.Ps.Run(
            "Get-MpComputerStatus -ErrorAction SilentlyContinue | Select-Object " +
            "@{n='rt';e={[bool]$_.RealTimeProtectionEnabled}},@{n='av';e={[bool]$_.AntivirusEnabled}}," +
            "@{n='svc';e={[bool]$_.AMServiceEnabled}},@{n='tamper';e={[bool]$_.IsTamperProtected}}," +
            "@{n='age';e={[int]$_.AntivirusSignatureAge}},@{n='mode';e={[string]$_.AMRunningMode}} | ConvertTo-Json -Compress",
            25);
        return ok ? ParseStatus(json) : DefenderStatus.Unknown;
    }

    public List<DefenderDetection> GetDetections(DateTime since)
    {
        // The window is rounded up to whole days and is at least 1. A since 36 hours ago gives
        // 1.5, so days is 2. A since at or after now gives 1. The filter runs in PowerShell
        // against its own clock.
        var days = Math.Max(1, (int)Math.Ceiling((DateTime.Now - since).TotalDays));
        // Threat names are collected into a lookup keyed by ThreatID before the detections are
        // read. A detection with no matching threat gets a null name, which ParseDetections
        // replaces.
        var (ok, json) = Util.Ps.Run(
            "$ErrorActionPreference='SilentlyContinue'; $n=@{}; " +
            "Get-MpThreat | ForEach-Object { $n[[string]$_.ThreatID]=$_.ThreatName }; " +
            $"Get-MpThreatDetection | Where-Object {{ $_.InitialDetectionTime -gt (Get-Date).AddDays(-{days}) }} | " +
            "ForEach-Object { [pscustomobject]@{ id=[string]$_.DetectionID; name=$n[[string]$_.ThreatID]; " +
            "time=$_.InitialDetectionTime.ToString('o'); process=[string]$_.ProcessName; ok=[bool]$_.ActionSuccess; " +
            "clean=[int]$_.CleaningActionID; exec=[int]$_.CurrentThreatExecutionStatusID; res=@($_.Resources) } } | " +
            "ConvertTo-Json -Compress -Depth 3", 40);
        return ok ? ParseDetections(json) : new List<DefenderDetection>();
    }

    public static DefenderStatus ParseStatus(string json)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(json)) return DefenderStatus.Unknown;
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // Only a JSON true counts, so a missing, null or non-boolean value reads as false.
            bool B(string n) => r.TryGetProperty(n, out var x) && x.ValueKind == JsonValueKind.True;
            int Age() => r.TryGetProperty("age", out var x) && x.TryGetInt32(out var i) ? i : 0;
            string Mode() => r.TryGetProperty("mode", out var x) ? (x.GetString() ?? "") : "";
            // Known is true as soon as the JSON parses, even when individual keys are absent and
            // take their defaults.
            return new DefenderStatus(true, B("rt"), B("svc"), B("av"), B("tamper"), Age(), Mode());
        }
        catch (JsonException) { return DefenderStatus.Unknown; }
    }

    public static List<DefenderDetection> ParseDetections(string json)
    {
        var list = new List<DefenderDetection>();
        try
        {
            if (string.IsNullOrWhiteSpace(json)) return list;
            using var doc = JsonDocument.Parse(json);
            // ConvertTo-Json emits a bare object instead of an array when there is exactly one
            // detection, so both shapes are accepted.
            var items = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().ToList()
                : new List<JsonElement> { doc.RootElement };
            foreach (var e in items)
            {
                string S(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
                int I(string n) => e.TryGetProperty(n, out var v) && v.TryGetInt32(out var i) ? i : 0;
                // Entries without a parsable time are skipped. RoundtripKind keeps the offset that
                // the "o" format writes.
                if (!DateTime.TryParse(S("time"), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var t)) continue;
                var res = new List<DefenderResource>();
                if (e.TryGetProperty("res", out var r))
                {
                    // res may be a single string or an array. Non-string items and strings that do
                    // not match ResourceRx are dropped.
                    foreach (var x in (r.ValueKind == JsonValueKind.Array ? (IEnumerable<JsonElement>)r.EnumerateArray() : new[] { r }))
                        if (x.ValueKind == JsonValueKind.String && ParseResource(x.GetString()!) is { } dr) res.Add(dr);
                }
                // An empty or missing name becomes a fixed placeholder, and an empty process name
                // becomes null.
                list.Add(new DefenderDetection(S("id"), S("name") is { Length: > 0 } nm ? nm : "Unbekannte Bedrohung",
                    t, S("process") is { Length: > 0 } p ? p : null,
                    e.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
                    I("clean"), I("exec"), res));
            }
        }
        catch (JsonException) { }
        return list;
    }

    /// <summary>Resource-Strings wie "file:_C:\Pfad"</summary>
    private static readonly Regex ResourceRx = new(@"^([a-zA-Z]+):_(.+)$", RegexOptions.Compiled);

    /// <summary>
    /// For example, "File:_C:\a.exe" gives Kind "file", Path "C:\a.exe" and a null Url.
    /// </summary>
    public static DefenderResource? ParseResource(string raw)
    {
        var m = ResourceRx.Match(raw);
        if (!m.Success) return null;
        // The path is the text before the first '|'. Url is the first later segment that starts
        // with "http", ignoring case, or null.
        var parts = m.Groups[2].Value.Split('|');
        var url = parts.Skip(1).FirstOrDefault(s => s.StartsWith("http", StringComparison.OrdinalIgnoreCase));
        return new DefenderResource(m.Groups[1].Value.ToLowerInvariant(), parts[0], url);
    }
}
