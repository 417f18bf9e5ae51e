using System.Text.Json;
using SecManager.Core.Events;

namespace SecManager.Core.Detection;

/// <summary>
/// Liest, was Microsoft Defender selbst gefunden und behandelt hat.
///
/// <list type="bullet">
///   <item>Defenders eigene Funde sind Evidenz. Neue Funde werden als Meldung
///         in das gemeinsame Ereignisprotokoll geschrieben – Quelle „Defender".
///         Ein behandelter Fund wird als Info gemeldet, ein unbehandelter als
///         Warnung.</item>
///   <item>Schutzzustand. Ein ausgeschalteter Echtzeitschutz wird als kritisch
///         gemeldet, veraltete Signaturen als Warnung.</item>
/// </list>
///
/// Schreibt selbst nichts am System; <see cref="IDefenderSource"/> ist die
/// Trennnaht für Tests.
/// </summary>
public sealed class DefenderBridge
{
    public const string Source = "Defender";

    private readonly IDefenderSource _src;
    private readonly EventLog _events;
    private readonly string _dataDir;
    private readonly Func<DateTime> _now;
    private readonly string _seenPath;
    private HashSet<string>? _seen;          // bereits gemeldete Fund-IDs
    private bool? _lastRealTime;
    private bool _oldReported;

    public DefenderBridge(EventLog events, string dataDir, IDefenderSource? source = null,
        Func<DateTime>? now = null)
    {
        _events = events;
        _dataDir = dataDir;
        _src = source ?? new PowerShellDefenderSource();
        _now = now ?? (() => DateTime.Now);
        _seenPath = Path.Combine(_dataDir, "defender-seen.json");
        Status = DefenderStatus.Unknown;
        Recent = [];
    }

    public DefenderStatus Status { get; private set; }
    public IReadOnlyList<DefenderDetection> Recent { get; private set; }

    /// <summary>
    /// Liest Schutzzustand und Funde und meldet alles Neue.
    /// Gibt die Zahl neuer Meldungen zurück.
    /// </summary>
    public int Poll()
    {
        int neu = 0;
        Status = _src.GetStatus();

        // With an unknown state, nothing is reported, and _lastRealTime keeps its previous value.
        if (!Status.Known) return 0;

        // Echtzeitschutz gerade ausgeschaltet – der eigene Schutz ist blind.
        if (_lastRealTime != Status.RealTime && !Status.RealTime && Status.ServiceEnabled)
        {
            // Only a change to "off" is reported, and only if the service is running. This
            // includes the first known poll, while _lastRealTime is still null.
            _events.Write(EventLevel.Critical, Source, "Defender: Echtzeitschutz ist aus",
                "Der Echtzeitschutz von Microsoft Defender ist ausgeschaltet.",
                null);
            neu++;
        }
        // Stored after the check, so the next poll compares against this state.
        _lastRealTime = Status.RealTime;

        // Warns once per stretch of 7 or more days. Dropping below 7 re-arms the warning.
        if (Status.SignatureAgeDays >= 7 && !_oldReported)
        {
            _events.Write(EventLevel.Warning, Source,
                $"Defender: Signaturen sind {Status.SignatureAgeDays} Tage alt",
                "Bitte Windows-Updates bzw. Defender-Update prüfen.",
                null);
            _oldReported = true;
            neu++;
        }
        else if (Status.SignatureAgeDays < 7)
            _oldReported = false;

        var funde = _src.GetDetections(_now().AddHours(-24));
        Recent = funde;
        // Computed before Load(), because Load() sets _seen. True only on the very first run, when
        // neither a saved file nor an in-memory set exists.
        bool basislauf = !File.Exists(_seenPath) && _seen == null;
        Load();
        // Add() inside the filter marks an ID as seen even if the 15-minute rule skips it below.
        // Findings with an empty ID are never recorded or reported.
        foreach (var d in funde.Where(x => x.Id.Length > 0 && _seen!.Add(x.Id)))
        {
            // Beim allerersten Lauf nur Funde aus den letzten 15 Minuten melden –
            // sonst fluten alte Altlasten den Verlauf.
            if (basislauf && _now() - d.Time > TimeSpan.FromMinutes(15)) continue;

            var dateien = d.Resources
                .Where(r => r.Kind is "file" or "containerfile" or "webfile")
                .Select(r => r.Path).ToList();
            var anderes = d.Resources
                .Where(r => r.Kind is not ("file" or "containerfile" or "webfile"))
                .Select(r => r.Kind switch
                {
                    "cmdline" => "Befehlszeile",
                    "process" => "Prozess",
                    "regkey" or "regvalue" => "Registrierung",
                    _ => r.Kind
                }).Distinct();
            // File paths first, then the other resource kinds, each named only once.
            string detail = string.Join("; ", dateien.Concat(anderes));
            string quellen = string.Join(" ",
                d.Resources.Where(r => r.Url is not null).Select(r => r.Url!));

            _events.Write(d.Handled ? EventLevel.Info : EventLevel.Warning, Source,
                "Defender: " + d.ThreatName + " – " + d.Outcome,
                detail
                + (d.Process is { } p ? " | Prozess: " + Path.GetFileName(p) : "")
                + (quellen.Length > 0 ? " | Quelle: " + quellen : "")
                + $" | Fund {d.Time:HH:mm}",
                "DF-" + d.Id);
            neu++;
        }
        Save();
        return neu;
    }

    /// <summary>Funde von Defender zu einer bestimmten Datei.</summary>
    public List<DefenderDetection> For(string path) =>
        Recent.Where(d => d.Resources.Any(r =>
            string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase))).ToList();

    private void Load()
    {
        if (_seen is not null) return;
        try
        {
            // An unreadable or invalid file yields an empty set. Because the file exists, this is
            // not a first run, so every finding in the window is reported.
            _seen = File.Exists(_seenPath)
                ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(_seenPath)) ?? []
                : [];
        }
        catch (Exception e) when (e is IOException or JsonException) { _seen = []; }
    }

    private void Save()
    {
        try
        {
            // Above 2000 IDs the set is emptied, not trimmed. Findings still inside the 24-hour
            // window then count as new again.
            if (_seen!.Count > 2000) _seen.Clear();
            Directory.CreateDirectory(_dataDir);
            File.WriteAllText(_seenPath, JsonSerializer.Serialize(_seen));
        }
        catch (IOException) { }
    }
}
