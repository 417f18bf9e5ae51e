using SecManager.Core.Events;
using SecManager.Core.Siem;

namespace SecManager.Core.Export;

/// <summary>Somewhere events are exported to.</summary>
public interface IEventSink
{
    string Name { get; }
    void Write(SecurityEvent e);
}

/// <summary>The JSON projection of an event. <c>schema</c> is the contract version — bump it if the
/// shape ever changes, so a pipeline can branch on it.</summary>
public sealed record ExportedEvent(
    string Schema,
    string Id,
    string TimeUtc,
    string Host,
    string Product,
    string Version,
    string Level,
    int    Severity,
    string Source,
    string Message,
    string? Detail)
{
    /// <summary>
    /// Every exported line carries this value, so a consumer can branch on it without inspecting
    /// the other fields.
    /// </summary>
    public const string SchemaName = "secevent/1";

    /// <summary>
    /// The time keeps milliseconds only. For example, a local 14:03:07.5 at UTC+2 is written as
    /// "…T12:03:07.500Z". Id goes through EventId, so events without an id still export a stable
    /// hash id.
    /// </summary>
    public static ExportedEvent From(SecurityEvent e, string host, string version) => new(
        Schema:   SchemaName,
        Id:       e.EventId,
        TimeUtc:  e.Time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
        Host:     host,
        Product:  SiemFormatter.Product,
        Version:  version,
        Level:    e.Level.ToString(),
        Severity: SiemFormatter.CefSeverity(e.Level),
        Source:   e.Source,
        Message:  e.Message,
        Detail:   e.Detail);

    // No indentation — one event per line is the whole point of JSON Lines.
    private static readonly System.Text.Json.JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy     = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition   = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Names are camelCase, and a null Detail is left out entirely rather than written as null.
    /// </summary>
    public string ToJsonLine() => System.Text.Json.JsonSerializer.Serialize(this, Opts);
}

/// <summary>A rotating, append-only text sink — the whole reliability story for mirroring events
/// into SIEM is "the file is append-only and rotated", so it lives in one place.</summary>
public abstract class RotatingLineSink : IEventSink
{
    /// <summary>
    /// The size check runs before the append, so the file can pass 10 MiB by one line. Only one
    /// ".1" backup is kept and it is overwritten, so at most about two files' worth sits on disk.
    /// </summary>
    private const long MaxBytes = 10L * 1024 * 1024;
    private readonly object _lock = new();

    protected RotatingLineSink(string path) => Path = path;

    public string Path { get; }

    public abstract string Name { get; }
    protected abstract string Format(SecurityEvent e);

    public void Write(SecurityEvent e)
    {
        // Formatting happens outside the lock, so only the file operations are serialized.
        string line = Format(e);
        lock (_lock)
        {
            try
            {
                // The path must contain a directory part, or GetDirectoryName yields null here.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                if (File.Exists(Path) && new FileInfo(Path).Length > MaxBytes)
                    File.Move(Path, Path + ".1", overwrite: true);
                File.AppendAllText(Path, line + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A SIEM sink that cannot write must never take the product down with it.
            }
        }
    }
}

public sealed class JsonLinesSink(string path, string host, string version) : RotatingLineSink(path)
{
    public override string Name => "json";
    protected override string Format(SecurityEvent e) => ExportedEvent.From(e, host, version).ToJsonLine();
}

public sealed class SyslogFileSink(string path, string host, string version, string format) : RotatingLineSink(path)
{
    public override string Name => "syslog";
    /// <summary>
    /// Any format value other than "cef", in any case, falls back to RFC 5424.
    /// </summary>
    protected override string Format(SecurityEvent e) =>
        format.Equals("cef", StringComparison.OrdinalIgnoreCase)
            ? SiemFormatter.ToCefSyslog(e, host, version)
            : SiemFormatter.ToSyslog5424(e, host, version);
}

/// <summary>Holds the sinks, and decides — per event — which ones take it.</summary>
public sealed class EventExportHub : IDisposable
{
    private readonly Func<ExportSettings> _settings;
    private readonly string _defaultDir;
    private readonly string _host;
    private readonly string _version;
    private EventLog? _log;

    /// <summary>Caller-registered sinks (ArgusFlow, tests). These live outside the settings, so
    /// they are exempt from the disabled/level gates — registering one is the opt-in.</summary>
    private readonly List<IEventSink> _custom = [];

    public EventExportHub(Func<ExportSettings> settings, string dataDir, string host, string version)
    {
        _settings   = settings;
        _defaultDir = Path.Combine(dataDir, "export");
        _host       = host;
        _version    = version;
    }

    public void Register(IEventSink sink) { lock (_custom) _custom.Add(sink); }

    public void Attach(EventLog log)
    {
        _log = log;
        log.Raised += OnEvent;
    }

    /// <summary>
    /// This only unhooks from the log; the sinks keep no open handles between writes.
    /// </summary>
    public void Dispose() { if (_log is not null) _log.Raised -= OnEvent; }

    private List<IEventSink> _builtIn = [];
    private string _builtKey = "";

    /// <summary>
    /// The enabled and level gates apply to the built-in sinks only; registered sinks take every event.
    /// </summary>
    public void OnEvent(SecurityEvent e)
    {
        var s = _settings();
        var gated = !s.Enabled || (e.Level == EventLevel.Info && !s.IncludeInfo);

        // A sink is an extension point — a buggy one must not take the event path down with it.
        foreach (var sink in Sinks(s, gated))
        {
            // Only OutOfMemoryException escapes; any other sink failure is dropped and the loop
            // moves on to the next sink.
            try { sink.Write(e); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
    }

    // Sinks are not free — the built-in ones open a file per event — so cache them against the
    // settings and only rebuild when an output actually changes. Case to a string first, or
    // the kind/format difference would serve a stale hit.
    private System.Collections.Generic.IEnumerable<IEventSink> Sinks(ExportSettings s, bool customOnly)
    {
        // The key uses the resolved directory, so clearing the setting switches to the default
        // path and forces a rebuild. Example key: "D:\x\export|True|False|cef".
        var key = $"{Directory}|{s.Json}|{s.Syslog}|{s.SyslogFormat}";
        List<IEventSink> builtIn, custom;
        // Events arrive on several threads: under the lock one thread at a time rebuilds, so there
        // is one sink set per settings, and the lists taken here are never changed while they are
        // enumerated, neither by a rebuild nor by a Register call during the write loop.
        lock (_custom)
        {
            if (key != _builtKey)
            {
                _builtKey = key;
                _builtIn  = [];
                // The two built-in sinks always write to different fixed file names in the same
                // directory.
                if (s.Json)   _builtIn.Add(new JsonLinesSink     (Path.Combine(Directory, "events-export.jsonl"), _host, _version));
                if (s.Syslog) _builtIn.Add(new SyslogFileSink     (Path.Combine(Directory, "events-export.syslog"), _host, _version, s.SyslogFormat));
            }
            builtIn = _builtIn;
            custom  = [.. _custom];
        }
        return customOnly ? custom : builtIn.Concat(custom);
    }

    /// <summary>Suite-managed on purpose: the path is what the Live Collector tails, so we never
    /// let it drift from the setting.</summary>
    public string Directory => _settings().Directory is { Length: > 0 } d ? d : _defaultDir;
}
