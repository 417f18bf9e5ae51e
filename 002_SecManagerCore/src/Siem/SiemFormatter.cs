using System.Globalization;
using System.Text.Json;
using SecManager.Core.Events;

namespace SecManager.Core.Siem;

/// <summary>
/// NEMESIS Shield product-general SIEM forwarding. Pure formatting — no
/// I/O, no state — so the wire formats are unit-testable and shared by
/// every sink. Formats: CEF (ArcSight/QRadar), RFC 5424 syslog and JSON
/// (Splunk HEC envelope, Elastic/NDJSON).
/// </summary>
public static class SiemFormatter
{
    /// <summary>
    /// Both names appear in every CEF header and JSON record, so receivers may key on them.
    /// </summary>
    public const string Product = "NEMESIS Shield";
    public const string Vendor  = "TALVITIX";

    // syslog facility 4 (auth)
    private const int FacilityAuth = 4;

    /// <summary>EventLevel → CEF severity 0..10 (Trend/ArcSight convention:
    /// 3 informational · 6 warning · 8 alert · 9 critical).</summary>
    public static int CefSeverity(EventLevel l) => l switch
    {
        EventLevel.Warning  => 6,
        EventLevel.Alert    => 8,
        EventLevel.Critical => 9,
        _                   => 3,
    };

    /// <summary>EventLevel → syslog severity (RFC 5424).</summary>
    public static int SyslogSeverity(EventLevel l) => l switch
    {
        EventLevel.Warning  => 4,   // warning
        EventLevel.Alert    => 3,   // error: between warning and critical, as Alert is here
        EventLevel.Critical => 2,   // critical
        _                   => 6,   // informational
    };

    /// <summary>CEF header field escape: backslash and pipe.</summary>
    private static string CefHeader(string s)
        => s.Replace("\\", "\\\\").Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");

    /// <summary>CEF extension escape: backslash and equals (line breaks
    /// become spaces).</summary>
    private static string CefExt(string s)
        => s.Replace("\\", "\\\\").Replace("=", "\\=")
            .Replace("\r", " ").Replace("\n", " ");

    /// <summary>Slugifies the source into a stable CEF signature-id /
    /// RFC structured-data id token ("sec-events" → "SECEVENTS"; ASCII letters and
    /// digits only, as an RFC 5424 MSGID needs, upper-cased, at most 24 characters).</summary>
    public static string Slug(string s)
    {
        // An empty result falls back to "EVENT", so the CEF signature id is never a bare "SEC-".
        var id = new string(s.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
        return id.Length == 0 ? "EVENT" : id[..Math.Min(id.Length, 24)];
    }

    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>One SecurityEvent → CEF:0 line (ArcSight/QRadar/Splunk).
    /// Timestamp as rt= epoch-ms; the source is mapped onto several fields
    /// for redundancy.</summary>
    public static string ToCef(SecurityEvent e, string host, string version)
    {
        // A null Detail falls back to Message; an empty Detail does not. The message is capped at
        // 900 characters here and at 200 in the header.
        var ext = $"rt={new DateTimeOffset(e.Time).ToUnixTimeMilliseconds()} " +
                  $"dvchost={CefExt(host)} " +
                  $"cat={CefExt(e.Source)} " +
                  $"cs1Label=Quelle cs1={CefExt(e.Source)} " +
                  $"msg={CefExt(Cut(e.Detail ?? e.Message, 900))}";
        // Header fields and extension values use different escaping: pipe matters only in the
        // header, equals only in the extension.
        return $"CEF:0|{CefHeader(Vendor)}|{CefHeader(Product)}|{CefHeader(version)}|" +
               $"{CefHeader("SEC-" + Slug(e.Source))}|{CefHeader(Cut(e.Message, 200))}|" +
               $"{CefSeverity(e.Level)}|{ext}";
    }

    /// <summary>One SecurityEvent → CEF over syslog (facility 4, severity
    /// mapped): the CEF body embedded in a syslog priority frame.</summary>
    public static string ToCefSyslog(SecurityEvent e, string host, string version)
    {
        // PRI = facility * 8 + severity, so Critical gives 4 * 8 + 2 = 34.
        var pri = FacilityAuth * 8 + SyslogSeverity(e.Level);
        // This timestamp carries no year or zone. Invariant culture keeps the month names in
        // English.
        var ts = e.Time.ToString("MMM d HH:mm:ss", CultureInfo.InvariantCulture);
        // The host appears twice: sanitised in the syslog frame and escaped inside the CEF
        // dvchost.
        return $"<{pri}>{ts.Replace("  ", " ")} {SafeHost(host)} {ToCef(e, host, version)}";
    }

    private static string SafeHost(string h)
    {
        // Keeps only printable ASCII 33..126, so spaces and control characters cannot split the
        // header fields. An empty result becomes the nil value "-", and the length is capped at
        // 255.
        var cleaned = new string(h.Where(c => c > ' ' && c < 127).ToArray());
        return cleaned.Length == 0 ? "-" : Cut(cleaned, 255);
    }

    /// <summary>
    /// Structured-data parameter values must escape backslash, double quote and ']'.
    /// </summary>
    private static string SdValue(string s)
        => s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("]", "\\]");

    /// <summary>One SecurityEvent → RFC 5424 syslog line (app name
    /// "SECManager").</summary>
    public static string ToSyslog5424(SecurityEvent e, string host, string version)
    {
        var pri = FacilityAuth * 8 + SyslogSeverity(e.Level);
        var ts = e.Time.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
        var msg = e.Message + (string.IsNullOrEmpty(e.Detail) ? "" : " | " + e.Detail);
        var sd = $"[sec@32473 source=\"{SdValue(e.Source)}\" level=\"{e.Level}\" version=\"{SdValue(version)}\"]";
        // Line breaks in the message become spaces so each event stays on one line.
        return $"<{pri}>1 {ts} {SafeHost(host)} SECManager - {Cut(Slug(e.Source), 32)} {sd} "
             + msg.Replace("\r", " ").Replace("\n", " ");
    }

    /// <summary>One SecurityEvent → JSON line (Elastic/NDJSON).</summary>
    public static string ToJson(SecurityEvent e, string host, string version) =>
        JsonSerializer.Serialize(new
        {
            ts = e.Time.ToString("o"),
            host,
            product = Product,
            vendor = Vendor,
            version,
            level = e.Level.ToString(),
            source = e.Source,
            message = e.Message,
            detail = e.Detail,
        });

    /// <summary>One SecurityEvent → Splunk HTTP Event Collector envelope
    /// (the {time,host,source,sourcetype,event} shape HEC ingests; source
    /// "sec-manager", sourcetype "_json").</summary>
    public static string ToHec(SecurityEvent e, string host, string version) =>
        JsonSerializer.Serialize(new
        {
            time = new DateTimeOffset(e.Time).ToUnixTimeMilliseconds() / 1000.0,
            host,
            source = "sec-manager",
            sourcetype = "_json",
            @event = new
            {
                product = Product, vendor = Vendor, version,
                level = e.Level.ToString(), source = e.Source,
                message = e.Message, detail = e.Detail,
            },
        });
}
