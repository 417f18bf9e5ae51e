/*
 * Builds a snapshot of persistence points keyed as "Category|item" with the value that matters for
 * each, stores it as JSON in the data directory, and on later runs writes one event for every key
 * that is new or whose value differs. A missing, unreadable or corrupt stored file makes the
 * current snapshot the baseline without any events. Keys that disappear are never reported and
 * stay in the stored map. The snapshot source can be injected in place of the real collectors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using SecManager.Core.Events;
using SecManager.Core.Integrity;
using SecManager.Core.Util;

namespace SecManager.Core.Detection;

/// <summary>
/// Bewacht Stellen, an denen Schadsoftware sich festsetzen kann: Autostart-Eintraege, geplante Aufgaben,
/// die Hosts-Datei und die Administratorengruppe. Der Altzustand liegt in AppData; gemeldet wird nur,
/// was hinzukommt oder sich aendert.
/// </summary>
public sealed class PersistenceProbe
{
    public const string Source = "Persistenz";
    private readonly string _path;
    /// <summary>
    /// Defaults to DefaultSnapshot; any injected source must use the same "Category|item" key
    /// shape, because Run derives the kind and item from it.
    /// </summary>
    private readonly Func<Dictionary<string, string>> _snapshot;
    private readonly EventLog _events;
    private readonly string _dataDir;

    public PersistenceProbe(string dataDir, EventLog events, Func<Dictionary<string, string>>? snapshot = null)
    {
        _dataDir = dataDir;
        _events = events;
        _path = Path.Combine(_dataDir, "persistence.json");
        _snapshot = snapshot ?? DefaultSnapshot;
    }

    public int Run()
    {
        var now = _snapshot();
        // Returning before loading or saving means an empty collection never becomes the baseline,
        // so later runs do not report every entry as new.
        if (now.Count == 0) return 0;                            // nichts erfasst: nichts zu vergleichen

        Dictionary<string, string>? old = null;
        try
        {
            if (File.Exists(_path))
                old = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path));
        }
        catch (Exception ex) when (ex is IOException or JsonException) { old = null; }

        if (old == null)                                        // Erstlauf: Bestand gilt als Soll
        {
            Save(now);
            return 0;
        }

        int n = 0;
        foreach (var (key, val) in now)
        {
            // Only current keys are walked, so removed autostarts, tasks or admins produce no
            // event.
            var isNew = !old.TryGetValue(key, out var was);
            if (!isNew && was == val) continue;
            var kind = key.StartsWith("Aufgabe|") ? "Geplante Aufgabe"
                     : key.StartsWith("Hosts|")   ? "Hosts-Eintrag"
                     : key.StartsWith("Admin|")   ? "Administrator"
                     : "Autostart";
            // Text after the first '|', e.g. "Aufgabe|\Tools\Sync" gives "\Tools\Sync".
            var item = key[(key.IndexOf('|') + 1)..];
            // Hosts values are always "aktiv", so hosts entries never match and stay at Warning.
            var critical = kind == "Administrator" || SuspiciousPath.IsMatch(val);
            _events.Write(critical ? EventLevel.Critical : EventLevel.Warning, Source,
                $"{(isNew ? "Neu" : "Geändert")}: {kind} – {item}",
                val.Length > 400 ? val[..400] : val);
            // Writing the new value into the baseline makes each change report once; the next run
            // sees it as the expected state.
            old[key] = val;
            n++;
        }
        // Unchanged runs leave the file untouched.
        if (n > 0) Save(old);
        return n;
    }

    private void Save(Dictionary<string, string> map)
    {
        try { Directory.CreateDirectory(_dataDir); File.WriteAllText(_path, JsonSerializer.Serialize(map)); }
        catch (IOException) { }
    }

    public static Dictionary<string, string> DefaultSnapshot()
    {
        // Case-insensitive keys merge entries that differ only in case, and the last one written
        // wins.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var it in new AutostartCollector().Collect(CancellationToken.None).Items)
                map["Autostart|" + it.Key] = it.Value ?? "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        // Hosts-Datei: jede aktive Zeile ohne Kommentar wird erfasst.
        try
        {
            var hosts = OperatingSystem.IsWindows() ? Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts") : "/etc/hosts";
            if (File.Exists(hosts)) foreach (var raw in File.ReadLines(hosts))
            {
                var line = Regex.Replace(raw.Split('#')[0].Trim(), @"\s+", " ");
                if (line.Length > 0) map["Hosts|" + line] = "aktiv";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Mitglieder der Administratorengruppe.
        foreach (var line in Ps.Lines(Ps.Run("Get-LocalGroupMember -SID S-1-5-32-544 -ErrorAction SilentlyContinue | ForEach-Object { $_.Name }", 20).Out))
            map["Admin|" + line.Trim()] = "Mitglied der Administratorengruppe";
        // Geplante Aufgaben: Microsofts eigene Aufgaben bleiben aussen vor.
        const string taskCmd = "Get-ScheduledTask -ErrorAction SilentlyContinue"
            + " | Where-Object { $_.TaskPath -notlike '\\Microsoft\\*' }"
            + " | ForEach-Object { $a = $_.Actions | Select-Object -First 1; '{0}|{1}' -f ($_.TaskPath + $_.TaskName), (($a.Execute + ' ' + $a.Arguments) -replace '\\s+',' ').Trim() }";
        // Each line is "path+name|first action"; lines without '|' or starting with it are
        // skipped, and changes to later actions are not seen.
        foreach (var line in Ps.Lines(Ps.Run(taskCmd, 30).Out))
        {
            var i = line.IndexOf('|');
            if (i > 0) map["Aufgabe|" + line[..i]] = line[(i + 1)..];
        }
        return map;
    }

    // Heuristik: Ablageorte und Starter, die Schadsoftware haeufig nutzt.
    private static readonly Regex SuspiciousPath = new(
        @"(?i)(\\temp\\|\\appdata\\local\\temp|\\users\\public\\|\\programdata\\[^\\]+\.exe|\\downloads\\|powershell|pwsh|cmd(\.exe)?\s*/c|wscript|cscript|mshta|rundll32|regsvr32)",
        RegexOptions.Compiled);
}
