/*
 * Keeps the main and daily signature databases in one folder current and reports on them.
 * UpdateAsync holds an exclusive lock file for the whole run. Unless forced, it compares the local
 * headers from Status with the remote versions from CheckAsync and stops early when nothing is new
 * or the last run lies within MinInterval. Otherwise it copies the present databases into a .stage
 * folder and tries each backend from Candidates in turn until one succeeds. It then moves in only
 * staged files whose checksum passes and whose version is not older than before. A JSON timestamp
 * file drives the wait, a JSON-lines log feeds RecentLog, and Extract and Inventory read whatever
 * databases lie in the folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace SecManager.Core.Antivirus;

/// <summary>
/// SECCAV-Kernstück: lädt die ClamAV-Signaturdatenbanken (main, daily) in ein lokales
/// Verzeichnis. Das Laden läuft über einen Lademeister – eigener Spiegel, <c>freshclam</c>,
/// der Systemordner eines ClamAV-Dienstes oder <c>cvdupdate</c>. Neue Dateien kommen erst
/// nach bestandener Prüfsumme und ohne Versionsrückschritt ins Verzeichnis.
/// </summary>
public sealed class SeccavDownloader(string dir, string? mirrorUrl = null,
    Func<DateTime>? now = null,
    Func<CancellationToken, Task<ClamVersions?>>? versions = null)
{
    /// <summary>
    /// DNS name whose TXT records the default version source queries.
    /// </summary>
    public const string VersionHost = "current.cvd.clamav.net";
    /// <summary>
    /// Fixed iteration order for every loop here; UpdateAsync also compares Status counts against
    /// this length to tell whether both databases are present.
    /// </summary>
    public static readonly string[] Databases = ["main", "daily"];
    private readonly string _dir = dir;
    /// <summary>
    /// A blank or whitespace mirror becomes null, so Candidates never offers "mirror" for it.
    /// </summary>
    private readonly string? _mirror = string.IsNullOrWhiteSpace(mirrorUrl) ? null : mirrorUrl.Trim();
    /// <summary>
    /// Injectable clock, used for the state timestamp, the log entries and the MinInterval
    /// comparison.
    /// </summary>
    private readonly Func<DateTime> _now = now ?? (() => DateTime.UtcNow);
    /// <summary>
    /// The default source parses each TXT record and takes the first one that parses; it yields
    /// null when none does or none exists.
    /// </summary>
    private readonly Func<CancellationToken, Task<ClamVersions?>> _versions
        = versions ?? (async ct => (await DnsTxt.QueryAsync(VersionHost, ct))
            .Select(ClamVersions.Parse).FirstOrDefault(v => v is not null));

    /// <summary>Ergebnis der Versionsprüfung gegen ClamAVs TXT-Zeile.</summary>
    public sealed record Check(ClamVersions? Remote, IReadOnlyList<(string Name, int Local, int Remote)> Outdated,
        bool Reachable);

    /// <summary>Läufer für die Lademeister – in Tests ersetzt, praktisch der Prozessstart.</summary>
    public Func<string, string[], CancellationToken, Task<(bool Ok, string Output)>>? Run { get; set; }

    /// <summary>Mindestwartezeit zwischen zwei Läufen – schont die ClamAV-Server.</summary>
    public TimeSpan MinInterval { get; set; } = TimeSpan.FromMinutes(55);
    public string Dir => _dir;

    /// <summary>The file of a database in a folder: .cld before .cvd, null if neither is there.</summary>
    public static string? DbFile(string dir, string db) =>
        new[] { ".cld", ".cvd" }.Select(e => Path.Combine(dir, db + e)).FirstOrDefault(File.Exists);

    /// <summary>
    /// Holds only a JSON-serialized DateTime of the last completed run.
    /// </summary>
    string StateFile => Path.Combine(_dir, "seccav-state.json");
    string LogFile => Path.Combine(_dir, "seccav.log");

    // ---------- Zustand ----------

    /// <summary>Was im Schaufenster liegt: Version, Alter, Signaturen, Prüfsumme.</summary>
    public List<SeccavDb> Status()
    {
        // One entry per database found on disk, so the list can be shorter than Databases.
        var list = new List<SeccavDb>();
        foreach (var db in Databases)
        {
            // DbFile prefers .cld over .cvd when both exist.
            string? file = DbFile(_dir, db);
            if (file is null) continue;
            try
            {
                // An unreadable header yields version 0 with ChecksumOk false, so UpdateAsync
                // never treats that database as current.
                var h = CvdReader.ReadHeader(file);
                list.Add(new SeccavDb(db, h.Version, h.BuildTime, h.SigCount,
                    CvdReader.VerifyChecksum(file), Path.GetFileName(file)));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException)
            { list.Add(new SeccavDb(db, 0, DateTime.MinValue, 0, false, Path.GetFileName(file))); }
        }
        return list;
    }

    /// <summary>Vergleicht mit ClamAVs TXT-Zeile (eine DNS-Abfrage) – veraltete Datenbanken.</summary>
    public async Task<Check> CheckAsync(CancellationToken ct = default)
    {
        ClamVersions? remote = null;
        // Only socket errors, timeouts and InvalidOperationException count as "unreachable".
        // Other exceptions, and the caller's own cancellation, propagate.
        try { remote = await _versions(ct); }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or InvalidOperationException
            || ex is OperationCanceledException && !ct.IsCancellationRequested) { }
        // Unreachable results carry an empty Outdated list, so callers must look at Reachable
        // before trusting it.
        if (remote is null) return new Check(null, Array.Empty<(string, int, int)>(), false);
        var local = Status().ToDictionary(d => d.Name, d => d.Version);
        // A database missing locally counts as version 0, so it is listed whenever the remote
        // version is above 0; e.g. local daily 100, remote 105 gives ("daily", 100, 105).
        var outdated = Databases
            .Where(db => remote.Of(db) > local.GetValueOrDefault(db))
            .Select(db => (db, Local: local.GetValueOrDefault(db), Remote: remote.Of(db)))
            .ToList();
        return new Check(remote, outdated, true);
    }

    /// <summary>Inventar einer Datenbank: Zeilen je Signaturdatei.</summary>
    public SeccavInventory Inventory(string db)
    {
        string? file = DbFile(_dir, db);
        // With no database file the inventory is empty rather than an error.
        return new SeccavInventory(db, file is null ? new() : CvdReader.CountLines(file));
    }

    // ---------- Laden ----------

    public async Task<SeccavUpdateResult> UpdateAsync(string backend = "auto", bool force = false,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // The folder must exist before the lock file can be created inside it.
        Directory.CreateDirectory(_dir);
        string lockFile = Path.Combine(_dir, "seccav.lock");
        FileStream? held = null;
        // FileShare.None makes a second concurrent run fail with IOException; DeleteOnClose
        // removes the lock file once the stream is disposed.
        try { held = new FileStream(lockFile, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
        catch (IOException) { return Fail("Ein anderer SECCAV-Lauf ist aktiv."); }

        // Disposing here releases the lock on every return path below, including failures.
        using (held)
        {
            // This snapshot serves both the early exit and the no-rollback rule when hosting
            // staged files.
            var before = Status();
            if (!force)
            {
                var check = await CheckAsync(ct);
                // The early exit needs all of: a successful DNS check, nothing outdated, both
                // databases present and every checksum passing.
                if (check.Reachable && check.Outdated.Count == 0 && before.Count >= Databases.Length
                    && before.All(d => d.ChecksumOk))
                {
                    Log("check", "bereits aktuell");
                    return new SeccavUpdateResult(true,
                        "Bereits aktuell: " + Describe(before), before, "-", false);
                }
                // An unreachable DNS check does not stop the run; it only changes the progress
                // text.
                if (!check.Reachable) progress?.Report("Versionsprüfung per DNS nicht möglich – lade trotzdem.");
                else progress?.Report("Neu bei ClamAV: " + string.Join(", ",
                    check.Outdated.Select(o => $"{o.Item1} {o.Item2}→{o.Item3}")));

                var last = LastRun();
                // The wait applies only when both databases exist, so a missing database always
                // triggers a download; e.g. last run 20 minutes ago with a 55-minute interval
                // returns without loading.
                if (last is { } l && _now() - l < MinInterval && before.Count >= Databases.Length)
                    return new SeccavUpdateResult(true,
                        $"Letzter Lauf vor {(int)(_now() - l).TotalMinutes} Minuten; " +
                        $"die Mindestwartezeit ({(int)MinInterval.TotalMinutes} Min.) schont die ClamAV-Server.",
                        before, "-", false);
            }

            // force skips both the DNS check and the wait but not the backend lookup.
            var candidates = Candidates(backend);
            if (candidates.Count == 0)
                return Fail("Kein Weg zum Laden gefunden. Installieren Sie freshclam (ClamAV) " +
                    "oder cvdupdate (pip install cvdupdate), oder tragen Sie einen eigenen " +
                    "Spiegel ein (--mirror https://…).");

            // In einen Vorraum laden: erst wenn beide Prüfsummen stimmen, kommt etwas ins Schaufenster.
            string stage = Path.Combine(_dir, ".stage");
            // Removes a stage left behind by an earlier run whose cleanup failed.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            Directory.CreateDirectory(stage);
            // Seeding the stage with the current databases lets a backend start from them;
            // unchanged copies are skipped later by FilesEqual.
            foreach (var p in Directory.EnumerateFiles(_dir)
                .Where(f => Path.GetExtension(f) is ".cvd" or ".cld"))
                File.Copy(p, Path.Combine(stage, Path.GetFileName(p)));

            try
            {
                string chosen = "";
                var errors = new List<string>();
                // Backends run in Candidates order; the first success wins and earlier failures
                // are only logged.
                foreach (var cand in candidates)
                {
                    progress?.Report($"Lade mit {cand} …");
                    var (ok, msg) = await RunBackend(cand, stage, progress, ct);
                    if (ok) { chosen = cand; break; }
                    errors.Add($"{cand}: {Tail(msg)}");
                    Log("fehler", $"{cand}: {Tail(msg)}");
                }
                // When every backend failed, the joined errors become the message; the finally
                // block still removes the stage.
                if (chosen.Length == 0) return Fail(string.Join(" | ", errors));

                // Heberegeln: nur ganze, echte Datenbanken – und niemals ein Rückschritt.
                var rejected = new List<string>();
                var ready = new List<(string File, int Version)>();
                // Seeded copies pass through the same checks as fresh downloads.
                foreach (var f in Directory.EnumerateFiles(stage)
                    .Where(f => Path.GetExtension(f) is ".cvd" or ".cld"))
                {
                    try
                    {
                        if (!CvdReader.VerifyChecksum(f))
                        { rejected.Add($"{Path.GetFileName(f)}: Prüfsumme stimmt nicht"); continue; }
                        var h = CvdReader.ReadHeader(f);
                        // Matching uses the name from the header, not the file name.
                        var old = before.FirstOrDefault(d => d.Name == h.Name);
                        // Gleich ist okay (Build-Zeit-Versatz zwischen Spiegeln) – nur älter nicht.
                        if (old is not null && h.Version < old.Version)
                        { rejected.Add($"{Path.GetFileName(f)}: Version {h.Version} " +
                            $"ist älter als die vorhandene {old.Version}"); continue; }
                        ready.Add((f, h.Version));
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException)
                    { rejected.Add($"{Path.GetFileName(f)}: {ex.Message}"); }
                }
                // Rejections do not stop hosting of the other files, but they make the result not
                // Ok.
                if (rejected.Count > 0) Log("verworfen", string.Join("; ", rejected));

                bool updated = false;
                // Liegen beide Bauformen einer Datenbank im Vorraum (etwa die alte .cld und eine frisch
                // geladene .cvd), kommt nur die neueste ins Schaufenster; bei gleicher Version die
                // schon vorhandene Bauform.
                foreach (var f in ready.GroupBy(r => Path.GetFileNameWithoutExtension(r.File))
                    .Select(g => g.OrderByDescending(r => r.Version)
                        .ThenByDescending(r => File.Exists(Path.Combine(_dir, Path.GetFileName(r.File)))).First().File))
                {
                    // Example: stage holds main.cld (seeded, version 62) and main.cvd (downloaded,
                    // 62); the tie goes to the form already in the folder, which then equals its
                    // copy and is skipped. A main.cvd of version 63 would win instead.
                    string dest = Path.Combine(_dir, Path.GetFileName(f));
                    // Identical bytes mean nothing changed, so neither the file nor updated is
                    // touched.
                    if (File.Exists(dest) && FilesEqual(f, dest)) continue; // nichts Neues
                    // Die andere Bauform der gleichen Datenbank weicht, sonst stünden beide Wochen doppelt da.
                    string stem = Path.GetFileNameWithoutExtension(f);
                    foreach (var ext in new[] { ".cvd", ".cld" })
                    {
                        string other = Path.Combine(_dir, stem + ext);
                        // Removes the other form first, so DbFile cannot keep picking an older
                        // .cld over the new .cvd.
                        if (other != dest && File.Exists(other)) File.Delete(other);
                    }
                    File.Move(f, dest, overwrite: true);
                    updated = true;
                }

                // Re-read from disk so the result reflects what actually landed in the folder.
                var after = Status();
                // Saved after any successful backend run, even when nothing changed, so the next
                // run respects MinInterval.
                SaveState();
                string msg2 = (rejected.Count > 0
                    ? "Teilweise verworfen: " + string.Join("; ", rejected) + ". " : "")
                    + (updated ? "Aktualisiert: " : "Unverändert: ") + Describe(after);
                Log(updated ? "aktualisiert" : "unverändert", $"{chosen}: {Describe(after)}");
                // Ok requires no rejected file and at least one database present afterwards.
                return new SeccavUpdateResult(rejected.Count == 0 && after.Count > 0,
                    msg2, after, chosen, updated);
            }
            finally
            {
                // Runs on every exit after the stage was created, including exceptions and
                // cancellation; an IOException here is left for the next run's cleanup.
                try { Directory.Delete(stage, true); }
                catch (IOException) { /* Rest räumt der nächste Lauf */ }
            }
        }
    }

    static bool FilesEqual(string a, string b)
    {
        var ia = new FileInfo(a); var ib = new FileInfo(b);
        return ia.Length == ib.Length && File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));
    }

    /// <summary>
    /// Keeps the last 400 characters; a 1000-character output becomes "…" plus characters 600 to
    /// 999.
    /// </summary>
    static string Tail(string s) => s.Length <= 400 ? s : "…" + s[^400..];
    /// <summary>
    /// N0 groups the signature count by the current culture.
    /// </summary>
    static string Describe(IEnumerable<SeccavDb> l) => string.Join(", ",
        l.Select(d => $"{d.Name} {d.Version} ({d.Signatures:N0})"));

    // ---------- Lademeister ----------

    /// <summary>Programm im PATH und in üblichen Installationsordnern suchen.</summary>
    public static string? FindTool(string name)
    {
        // On Windows only the .exe name is searched.
        string cand = OperatingSystem.IsWindows() ? name + ".exe" : name;
        // An unset PATH yields one empty entry, which the loop skips.
        string[] dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator);
        // Setup-Installationen (ClamAV unter Windows) und Packleitungen liegen oft
        // neben dem PATH – so fällt eine frische freshclam-Installation auch ohne
        // neugestartete Sitzung auf.
        IEnumerable<string> roots = OperatingSystem.IsWindows()
            ? new[] { @"C:\Program Files\ClamAV", @"C:\ClamAV" }
            : new[] { "/usr/bin", "/usr/local/bin", "/opt/homebrew/bin" };
        // PATH entries are searched before the fixed install folders; the first existing file
        // wins.
        foreach (var d in dirs.Concat(roots))
        {
            try
            {
                if (string.IsNullOrWhiteSpace(d) || d.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase))
                    continue; // Execution-Alias: manifestlos und ohne verankerten Pfad unbrauchbar
                // Quotes around a PATH entry are stripped before combining.
                string f = Path.Combine(d.Trim('"'), cand);
                if (File.Exists(f)) return f;
            }
            catch (ArgumentException) { /* ungültiger PATH-Eintrag */ }
        }
        return null;
    }

    /// <summary>Wo ein ClamAV-Dienst seine Signaturen bereithält (clamav-freshclam lädt
    /// dorthin) – Linux/macOS <c>/var/lib/clamav</c>, Windows das Datenverzeichnis einer
    /// ClamAV-Installation.</summary>
    public static IEnumerable<string> SystemDbDirs()
    {
        // Only folders that exist are returned, so the sequence can be empty.
        if (!OperatingSystem.IsWindows())
            return new[] { "/var/lib/clamav", "/usr/local/share/clamav",
                "/opt/homebrew/var/lib/clamav", "/usr/local/var/lib/clamav" }
                .Where(Directory.Exists);
        return new[] { @"C:\Program Files\ClamAV\database", @"C:\ProgramData\ClamAV\database" }
            .Where(Directory.Exists);
    }

    /// <summary>
    /// True when any system folder holds a main or daily file with a .cvd or .cld extension.
    /// </summary>
    static bool HasSystemDb() => SystemDbDirs().Any(d => Directory.EnumerateFiles(d)
        .Any(f => Path.GetFileNameWithoutExtension(f) is "main" or "daily"
                  && Path.GetExtension(f) is ".cvd" or ".cld"));

    /// <summary>Verfügbare Lademeister in Versuchsreihenfolge.</summary>
    public List<string> Candidates(string requested)
    {
        // With Run set, freshclam and cvdupdate count as available without any installed tool.
        bool Has(string r) => r switch
        {
            "mirror" => _mirror is not null,
            "freshclam" => FindTool("freshclam") is not null || Run is not null,
            "system" => HasSystemDb(),
            "cvdupdate" => CvdUpdateRunner.FindPython() is not null || FindTool("cvdupdate") is not null || Run is not null,
            _ => false,
        };
        // An explicit backend yields one entry or none; an unknown name yields none, which
        // UpdateAsync reports as no way to load.
        if (requested != "auto") return Has(requested) ? new() { requested } : new();
        // Automatic order is mirror, freshclam, system, cvdupdate, restricted to those available.
        return new[] { "mirror", "freshclam", "system", "cvdupdate" }.Where(Has).ToList();
    }

    /// <summary>Wählt den Weg; "auto" nimmt den ersten, der da ist.</summary>
    public string? ChooseBackend(string requested) => Candidates(requested).FirstOrDefault();

    async Task<(bool Ok, string Message)> RunBackend(string backend, string stage,
        IProgress<string>? progress, CancellationToken ct)
    {
        switch (backend)
        {
            case "mirror":
                // The mirror updater writes straight into the stage.
                var sg = new SignatureUpdater(stage, _mirror);
                var r = await sg.UpdateAsync(progress, ct);
                return (r.Ok, r.Message);

            case "freshclam":
            {
                // The config lives in the stage, so it is never hosted (not .cvd/.cld) and is
                // deleted with the stage.
                string conf = Path.Combine(stage, "freshclam.conf");
                File.WriteAllText(conf,
                    $"DatabaseDirectory {stage}\n" +
                    $"DatabaseMirror database.clamav.net\n" +
                    $"DatabaseOwner {Environment.UserName}\n" +
                    "Bytecode no\nLogVerbose no\n");
                string exe = FindTool("freshclam") ?? "freshclam";
                string[] args = { "--config-file=" + conf, "--datadir=" + stage,
                    "--stdout", "--no-warnings" };
                // A set Run replaces process start, keeping the same arguments.
                return Run is not null ? await Run(exe, args, ct) : await Exec(exe, args, ct);
            }

            case "system":
            {
                // Der Dienst clamav-freshclam hält die Datenbanken bereits aktuell;
                // SECCAV übernimmt, was dort liegt.
                int found = 0;
                foreach (var db in Databases)
                {
                    // Across all system folders the file with the highest header version wins;
                    // unreadable files get -1 and are dropped.
                    var src = SystemDbDirs().SelectMany(d => new[] { ".cld", ".cvd" }
                            .Select(e => Path.Combine(d, db + e)))
                        .Where(File.Exists)
                        // Nach Version wählen, nicht alphabetisch: frisches daily (.cvd)
                        // läge sonst hter als ein Fenster alter .cld-Wochen.
                        .Select(f => { try { return (f, CvdReader.ReadHeader(f).Version); } catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException) { return (f, -1); } })
                        .Where(x => x.Item2 >= 0).OrderByDescending(x => x.Item2)
                        .FirstOrDefault();
                    // When no readable file exists the default tuple has a null path and this
                    // database is skipped.
                    if (src.f is null) continue;
                    // Both seeded forms are removed so only the system copy represents this
                    // database in the stage.
                    foreach (var e in new[] { ".cvd", ".cld" })
                    {
                        string old = Path.Combine(stage, db + e);
                        if (File.Exists(old)) File.Delete(old);
                    }
                    // The hosting step still rejects the copy if it is older than the local one.
                    File.Copy(src.f, Path.Combine(stage, Path.GetFileName(src.f)), overwrite: true);
                    found++;
                }
                // Vorbedingung, nicht Misserfolg: fehlt der Ordner, springt die Kette zum
                // nächsten Weg.
                return found > 0
                    ? (true, $"{found} Datenbank(en) aus dem Systemordner übernommen.")
                    : (false, "Im Systemordner liegen keine Datenbanken (der Dienst " +
                        "clamav-freshclam hat noch nichts geladen?).");
            }

            case "cvdupdate":
            {
                string? py = CvdUpdateRunner.FindPython();
                // cvdupdate is first pointed at the stage; the run prefers Run, then Python with
                // -m, then the cvdupdate tool or its bare name.
                var cfg = Run is not null
                    ? await Run("cvdupdate", new[] { "config", "set", "--dbdir", stage }, ct)
                    : py is not null ? await Exec(py, new[] { "-m", "cvdupdate", "config", "set", "--dbdir", stage }, ct)
                    : await Exec(FindTool("cvdupdate") ?? "cvdupdate", new[] { "config", "set", "--dbdir", stage }, ct);
                // A failed config step ends this backend before any update is attempted.
                if (!cfg.Item1) return (false, "cvdupdate nicht eingerichtet (pip install cvdupdate): " + cfg.Item2);
                return Run is not null ? await Run("cvdupdate", new[] { "update" }, ct)
                     : py is not null ? await Exec(py, new[] { "-m", "cvdupdate", "update" }, ct)
                     : await Exec(FindTool("cvdupdate") ?? "cvdupdate", new[] { "update" }, ct);
            }
            // Reached only for names not listed above; Candidates never offers such a name.
            default:
                return (false, "Unbekannter Weg: " + backend);
        }
    }

    /// <summary>
    /// Returns success only for exit code 0, with stdout and stderr joined and trimmed as the
    /// message.
    /// </summary>
    static async Task<(bool, string)> Exec(string exe, string[] args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(psi)!;
            // Ausgabe parallel leeren – sonst friert der Lademeister beim vollen Puffer ein.
            var so = p.StandardOutput.ReadToEndAsync(ct);
            // Both streams are read while waiting, so neither pipe can fill up and block the
            // child.
            var se = p.StandardError.ReadToEndAsync(ct);
            try { await p.WaitForExitAsync(ct); }
            catch (OperationCanceledException) { try { p.Kill(true); } catch (InvalidOperationException) { } throw; }
            return (p.ExitCode == 0, (await so + "\n" + await se).Trim());
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        { return (false, ex.Message); }
    }

    // ---------- Auszug ----------

    /// <summary>Schreibt die Signaturdateien der gewünschten Arten aus den geladenen
    /// Datenbanken in einen Ordner und liefert ihre Anzahl.</summary>
    public int Extract(string outDir, IEnumerable<string> kinds)
    {
        // Kinds match case-insensitively; unknown kinds are ignored, leaving fewer extensions.
        var want = kinds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var exts = SeccavInventory.Kinds.Where(k => want.Contains(k.Key))
            .SelectMany(k => k.Exts).ToHashSet();
        Directory.CreateDirectory(outDir);
        int n = 0;
        foreach (var db in Databases)
        {
            string? file = DbFile(_dir, db);
            if (file is null) continue;
            // Entries are written by bare file name, so a same-named entry from daily overwrites
            // one from main; n counts every write.
            foreach (var (name, data) in CvdReader.ReadEntries(file, exts))
            { File.WriteAllBytes(Path.Combine(outDir, Path.GetFileName(name)), data); n++; }
        }
        return n;
    }

    // ---------- Zustandsdatei ----------

    DateTime? LastRun()
    {
        // A missing or unparsable file yields null, which disables the wait.
        try { return File.Exists(StateFile) ? JsonSerializer.Deserialize<DateTime>(File.ReadAllText(StateFile)) : null; }
        catch (Exception ex) when (ex is IOException or JsonException) { return null; }
    }

    void SaveState()
    {
        // A write failure only loses the wait timestamp.
        try { File.WriteAllText(StateFile, JsonSerializer.Serialize(_now())); }
        catch (IOException) { /* Zeitstempel dient nur der Wartezeit */ }
    }

    void Log(string kind, string text)
    {
        try
        {
            // One JSON object per line, which RecentLog returns as raw lines.
            File.AppendAllText(LogFile, JsonSerializer.Serialize(new { at = _now(), kind, text }) + "\n");
        }
        catch (IOException) { /* Protokoll ist Kür */ }
    }

    public IReadOnlyList<string> RecentLog(int n = 20)
    {
        // Returns at most the last n lines, or an empty list when there is no log.
        try { return File.Exists(LogFile) ? File.ReadLines(LogFile).TakeLast(n).ToList() : new(); }
        catch (IOException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Logs the message and returns the current Status snapshot with backend "-".
    /// </summary>
    SeccavUpdateResult Fail(string m)
    { Log("fehler", m); return new SeccavUpdateResult(false, m, Status(), "-", false); }
}
