/*
 * A command-line tool for ClamAV signatures: Main takes the command from the first argument,
 * builds one SeccavDownloader from --dir and --mirror (with environment fallbacks), and hands it
 * to one handler per command. Each handler prints text in German or English through M and returns
 * the process exit code. Ctrl+C cancels a shared token; the async handlers observe it, and Main
 * turns the resulting OperationCanceledException into exit code 130. Update and status both end in
 * PrintInventory, which counts signatures per kind. For status it also loads them into the scan
 * engine to report what it can evaluate.
 */
using SecManager.Core.Antivirus;

namespace SecManager.Seccav;

public static partial class Program
{
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so German applies when the UI culture is German and
    /// SEC_LANG is not "en", or whenever SEC_LANG is "de", whatever the culture. It is computed
    /// once, when the type initializes.
    /// </summary>
    private static readonly bool De =
        System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" &&
        Environment.GetEnvironmentVariable("SEC_LANG") != "en"
        || Environment.GetEnvironmentVariable("SEC_LANG") == "de";
    /// <summary>
    /// Both texts are already built before the call, so interpolated arguments in either language
    /// are always evaluated.
    /// </summary>
    private static string M(string de, string en) => De ? de : en;

    /// <summary>
    /// Returns the argument after the first occurrence of name, or null if the option is absent or
    /// is the last argument; for ["update","--backend"] it is null. The value is not checked, so
    /// "--dir --force" yields "--force".
    /// </summary>
    private static string? Opt(string[] a, string name)
    {
        int i = Array.IndexOf(a, name);
        return i < 0 || i + 1 >= a.Length ? null : a[i + 1];
    }

    /// <summary>
    /// The arguments after the command that are neither options nor the value of one, so that
    /// "extract --dir D OUT" takes OUT.
    /// </summary>
    private static List<string> Positional(string[] a) => a.Skip(1)
        .Where((x, i) => !x.StartsWith('-') && a[i] is not ("--dir" or "--types" or "--mirror" or "--backend" or "--every"))
        .ToList();

    public static async Task<int> Main(string[] args)
    {
        // With no arguments, or a first argument starting with '-', the command becomes "help";
        // unknown commands also reach Help through the default case.
        string cmd = args.Length > 0 && !args[0].StartsWith('-') ? args[0] : "help";
        // --version anywhere in the arguments wins over any command and is handled before the
        // downloader is built; ToString(3) prints major.minor.build.
        if (args.Contains("--version"))
        {
            Console.WriteLine("nemesis-seccav " + typeof(Program).Assembly.GetName().Version?.ToString(3));
            return 0;
        }

        // Precedence for the folder is --dir, then SECCAV_DIR (through DefaultDir), then the
        // store's default; for the mirror it is --mirror, then SECCAV_MIRROR, else null.
        string dir = Opt(args, "--dir") ?? DefaultDir;
        string? mirror = Opt(args, "--mirror") ?? Environment.GetEnvironmentVariable("SECCAV_MIRROR");
        var dl = new SeccavDownloader(dir, mirror);

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so the cancellation reaches the awaiting
        // handler and Main can return 130 instead of the process being terminated.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        try
        {
            switch (cmd)
            {
                case "update": return await Update(dl, args, cts.Token);
                case "check": return await Check(dl, cts.Token);
                case "status": return Status(dl);
                case "verify": return Verify(dl);
                case "extract": return Extract(dl, args);
                case "scan": return Scan(dl, args, cts.Token);
                case "watch": return await Watch(dl, args, cts.Token);
                default: return Help();
            }
        }
        catch (OperationCanceledException) { Console.Error.WriteLine(M("Abgebrochen.", "Cancelled.")); return 130; }
    }

    /// <summary>
    /// An empty SECCAV_DIR counts as unset, because the pattern requires a length above zero.
    /// </summary>
    public static string DefaultDir => Environment.GetEnvironmentVariable("SECCAV_DIR") is { Length: > 0 } d
        ? d : SecManager.Core.Engine.SignatureStore.DefaultDir;

    private static int Help()
    {
        Console.WriteLine(M(
            "SECCAV Downloader – ClamAV-Signaturen (Hash, Muster, Logik, PE) laden und aktuell halten\n" +
            "\n" +
            "  nemesis-seccav update  [--backend auto|freshclam|cvdupdate|mirror|system] [--mirror URL] [--force] [--dir ORDNER]\n" +
            "  nemesis-seccav check                         Gibt es Neues? (nur DNS-Abfrage, kein Download)\n" +
            "  nemesis-seccav status                        Versionen, Prüfsummen, Anzahl je Signaturart\n" +
            "  nemesis-seccav verify                        Dateien prüfen (Prüfsumme und Aufbau)\n" +
            "  nemesis-seccav extract AUSGABEORDNER [--types hash,pattern,logic,pe,allow]\n" +
            "  nemesis-seccav scan    PFAD…                 Dateien und Ordner mit den Signaturen prüfen\n" +
            "  nemesis-seccav watch   [--every 4h]          Dauerlauf, lädt nur bei Neuem\n" +
            "\n" +
            "Hinweis: Die ClamAV-Verteilung (database.clamav.net) akzeptiert nur freshclam und cvdupdate. SECCAV ruft eines davon auf\n" +
            "oder liest von einem eigenen Spiegel (--mirror). Standardordner: ",
            "SECCAV Downloader – download ClamAV signatures (hash, pattern, logic, PE) and keep them current\n" +
            "\n" +
            "  nemesis-seccav update  [--backend auto|freshclam|cvdupdate|mirror|system] [--mirror URL] [--force] [--dir FOLDER]\n" +
            "  nemesis-seccav check                         Anything new? (DNS lookup only, no download)\n" +
            "  nemesis-seccav status                        Versions, checksums, counts per signature kind\n" +
            "  nemesis-seccav verify                        Check files (checksum and structure)\n" +
            "  nemesis-seccav extract OUTPUT_FOLDER [--types hash,pattern,logic,pe,allow]\n" +
            "  nemesis-seccav scan    PATH…                 Scan files and folders with the signatures\n" +
            "  nemesis-seccav watch   [--every 4h]          Run continuously, download only when something is new\n" +
            "\n" +
            "Note: the ClamAV distribution (database.clamav.net) only accepts freshclam and cvdupdate. SECCAV runs one of them\n" +
            "or reads from your own mirror (--mirror). Default folder: ")
            + DefaultDir);
        // Help returns 0 even when reached for an unknown command or a missing extract output
        // folder.
        return 0;
    }

    private static async Task<int> Update(SeccavDownloader dl, string[] a, CancellationToken ct)
    {
        // Progress lines from the backend are indented by two spaces under the folder line.
        var progress = new Progress<string>(s => Console.WriteLine("  " + s));
        Console.WriteLine(M("Signaturordner: " + dl.Dir, "Signature folder: " + dl.Dir));
        SeccavUpdateResult r = await dl.UpdateAsync(Opt(a, "--backend") ?? "auto",
            a.Contains("--force"), progress, ct);
        Console.WriteLine((r.Ok ? "✔ " : "✘ ") + r.Message);
        // The per-kind inventory is printed only after a successful run that changed something,
        // and without the engine coverage block.
        if (r.Ok && r.Changed) PrintInventory(dl, withCoverage: false);
        return r.Ok ? 0 : 1;
    }

    /// <summary>
    /// Exit codes: 2 when the DNS lookup fails, 0 when nothing is outdated, 10 when at least one
    /// database has a newer remote version.
    /// </summary>
    internal static async Task<int> Check(SeccavDownloader dl, CancellationToken ct)
    {
        SeccavDownloader.Check c = await dl.CheckAsync(ct);
        if (!c.Reachable)
        {
            Console.WriteLine(M("Die Versionsabfrage per DNS (current.cvd.clamav.net) ist nicht möglich.",
                                "The DNS version lookup (current.cvd.clamav.net) is not possible."));
            return 2;
        }
        Console.WriteLine($"ClamAV {c.Remote.ClamAv}: main {c.Remote.Main}, daily {c.Remote.Daily} ({c.Remote.DailyTime:yyyy-MM-dd HH:mm} UTC)");
        foreach (SeccavDb db in dl.Status())
            Console.WriteLine(M($"  lokal: {db.Name} {db.Version}", $"  local: {db.Name} {db.Version}"));
        if (c.Outdated.Count == 0) { Console.WriteLine(M("✔ Alles aktuell.", "✔ Up to date.")); return 0; }
        // Each outdated entry prints as "name local → remote", joined by commas.
        Console.WriteLine(M("Neu: ", "New: ") + string.Join(", ", c.Outdated.Select(o => $"{o.Name} {o.Local} → {o.Remote}")));
        return 10;   // Exit-Code: Aktualisierung verfügbar
    }

    /// <summary>
    /// Returns 1 when no databases exist or any checksum is wrong, otherwise 0; the coverage block
    /// is always attempted here.
    /// </summary>
    private static int Status(SeccavDownloader dl)
    {
        var info = dl.Status();
        if (info.Count == 0) { Console.WriteLine(M("Keine Signaturen vorhanden. Mit „seccav update“ laden.", "No signatures present. Run “seccav update”.")); return 1; }
        foreach (SeccavDb d in info)
            Console.WriteLine($"{d.File,-12} {M("Version", "version")} {d.Version,-6} {d.BuildTime:yyyy-MM-dd}  {d.Signatures,10:N0} {M("Einträge", "entries")}  {(d.ChecksumOk ? M("Prüfsumme OK", "checksum OK") : M("PRÜFSUMME FALSCH", "CHECKSUM WRONG"))}");
        PrintInventory(dl, withCoverage: true);
        return info.All(d => d.ChecksumOk) ? 0 : 1;
    }

    private static void PrintInventory(SeccavDownloader dl, bool withCoverage)
    {
        // One inventory per database in SeccavDownloader.Databases; each kind's total below sums
        // the counts of that kind's extensions across all of them.
        var built = SeccavDownloader.Databases.Select(dl.Inventory).ToList();
        Console.WriteLine("\n" + M("Signaturen nach Art:", "Signatures by kind:"));
        foreach ((string kind, string de, string[] exts) in SeccavInventory.Kinds)
            Console.WriteLine($"  {M(de, Title(kind)),-38} {built.Sum(i => i.Count(exts)),10:N0}   ({string.Join(", ", exts)})");
        if (!withCoverage) return;
        try
        {
            // Was davon SEC selbst auswertet (pro ClamAV-Option wird im selben Sinn übersprungen
            // – nie geraten und dann als „nach ClamAV“ verkauft).
            var engine = new SecManager.Core.Engine.ScanEngine();
            // Loading from dl.Dir can fail with IOException or InvalidDataException, which the
            // catch below reports; any other exception type propagates to Main.
            engine.LoadSignatures(dl.Dir);
            Console.WriteLine("\n" + M("Davon wertet SEC aus (nicht Unterstütztes wird übersprungen, nie geraten):",
                                       "Of these SEC can evaluate (unsupported ones are skipped, never guessed):"));
            Console.WriteLine($"  {M("Hash", "Hash"),-12} {engine.Signatures.Count,10:N0}");
            foreach (var c in engine.Signatures.Patterns.Coverage())
                Console.WriteLine($"  {c.Kind,-12} {c.Loaded,10:N0}   {M("übersprungen", "skipped")}: {c.Skipped:N0}"
                    + (c.Skipped > 0 ? "  (" + string.Join(", ", c.Reasons.OrderByDescending(r => r.Value).Take(3).Select(r => $"{r.Key} {r.Value:N0}")) + ")" : ""));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            // Keine Seiteninformation – der Inventar-Block oben zeigt ohnehin die Anzahlen.
            Console.WriteLine(M("Signaturen konnten nicht gelesen werden: ", "Could not read signatures: ") + ex.Message);
        }
    }

    /// <summary>
    /// English labels for the kinds; any kind not listed, including "allow", gets the allow-list
    /// label.
    /// </summary>
    private static string Title(string kind) => kind switch
    {
        "hash" => "Hash signatures",
        "pattern" => "Pattern signatures",
        "logic" => "Logical signatures",
        "pe" => "PE signatures (section hashes)",
        _ => "Allow list (false positives)"
    };

    private static int Verify(SeccavDownloader dl)
    {
        var info = dl.Status();
        if (info.Count == 0) { Console.WriteLine(M("Keine Signaturen vorhanden.", "No signatures present.")); return 1; }
        int bad = 0;
        foreach (SeccavDb d in info)
        {
            // A database counts as bad when its checksum fails or its version is zero or less.
            bool ok = d.ChecksumOk && d.Version > 0;
            if (!ok) bad++;
            Console.WriteLine($"{(ok ? "✔" : "✘")} {d.File}  v{d.Version}");
        }
        Console.WriteLine(M("Hinweis: Geprüft werden Prüfsumme und Aufbau; die ClamAV-Signatur im Kopf wird nicht ausgewertet.",
                            "Note: checksum and structure are verified; the ClamAV signature in the header is not evaluated."));
        return bad == 0 ? 0 : 1;
    }

    private static int Extract(SeccavDownloader dl, string[] a)
    {
        // The output folder is the first positional argument; without one, Help runs and the exit
        // code is 0.
        string? output = Positional(a).FirstOrDefault();
        if (output == null) return Help();
        // Entries are trimmed and empties dropped, so "hash, ,pe" becomes ["hash","pe"]; without
        // --types all five kinds are requested.
        string[] types = (Opt(a, "--types") ?? "hash,pattern,logic,pe,allow")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        int n = dl.Extract(output, types);
        Console.WriteLine(M($"{n} Datei(en) nach {output} entpackt.", $"{n} file(s) extracted to {output}."));
        // Exit code 1 when no file was extracted.
        return n > 0 ? 0 : 1;
    }

    private static async Task<int> Watch(SeccavDownloader dl, string[] a, CancellationToken ct)
    {
        TimeSpan every = ParseSpan(Opt(a, "--every") ?? "4h");
        // Intervals below one hour are raised to one hour, so "30m" still waits an hour.
        if (every < TimeSpan.FromHours(1)) every = TimeSpan.FromHours(1);   // Anstand gegenüber den Spiegeln
        Console.WriteLine(M($"SECCAV läuft; Prüfung alle {every.TotalHours:0.#} Stunden (Strg+C beendet).",
                            $"SECCAV running; checking every {every.TotalHours:0.#} hours (Ctrl+C stops)."));
        while (!ct.IsCancellationRequested)
        {
            // The first update runs immediately, never forced and without progress output; only
            // its one-line result is printed, stamped with local time.
            SeccavUpdateResult r = await dl.UpdateAsync(Opt(a, "--backend") ?? "auto", false, null, ct);
            Console.WriteLine($"[{DateTime.Now:HH:mm}] {(r.Ok ? "✔" : "✘")} {r.Message}");
            // Ctrl+C makes Task.Delay throw OperationCanceledException, so the loop normally ends
            // through Main's catch with 130; return 0 is reached only if the token is set between
            // the delay and the loop check.
            await Task.Delay(every, ct);
        }
        return 0;
    }

    /// <summary>
    /// Parses a number followed by a unit letter h, m or d using invariant culture: "1.5h" gives 90
    /// minutes and "2d" gives 48 hours. Anything else yields 4 hours: a single character, a number
    /// that is zero or negative, an unknown unit, or "1,5h".
    /// </summary>
    public static TimeSpan ParseSpan(string s)
    {
        s = s.Trim().ToLowerInvariant();
        if (s.Length >= 2 && double.TryParse(s[..^1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0)
            return char.ToLowerInvariant(s[^1]) switch
            {
                'h' => TimeSpan.FromHours(v),
                'm' => TimeSpan.FromMinutes(v),
                'd' => TimeSpan.FromDays(v),
                _ => TimeSpan.FromHours(4),
            };
        return TimeSpan.FromHours(4);
    }

}
