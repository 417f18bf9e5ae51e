/*
 * Turns single security events into scored alert candidates. Classify maps each non-info event to
 * an indicator by its source and message prefix. The indicator carries a rule key, attack stage,
 * weight, label and the first file path found in the event text. Analyze classifies and
 * time-orders the events, chains them into clusters, then merges clusters that name the same path.
 * Score sums weights with bonuses for repeats and phases, checks the sum against the sensitivity
 * thresholds, and builds the title, summary, bullets and a stable id. The only shared state is the
 * readonly regexes and constants.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SecManager.Core.Events;

namespace SecManager.Core.Detection;

/// <summary>
/// Angriffserkennung: verbindet viele einzelne, harmlos aussehende Ereignisse zu
/// einem Bild. Einzeln sind Meldungen wie „Neuer Autostart-Eintrag“ bedeutungslos.
/// Werden aber mehrere eingeordnet und nacheinander gefunden – später rennt ein Programm
/// aus dem Temp-Ordner, kurz danach wird Defender ausgeschaltet und ein neuer Dienst
/// angelegt – ist das Bild ein anderes.
///
/// Vorbild sind die Muster bekannter Schadsoftware: ein Zugriffsversuch, das Festsetzen
/// im Autostart und das unauffällige Ausweichen in ein anderes Verzeichnis gehören
/// für gewöhnlich zusammen. Die Reihenfolge der „Phasen“ – Verbreitung, Ausführung,
/// Festsetzen, Schutzumgehung, Zugangsdaten, Schaden – entspricht dem Vorgehen dieser
/// Programme.
/// 
/// Vollständig lokal: keine Netzverbindung, nur Ereignisprotokoll und Prüfbuch.
/// </summary>
public static class AttackDetector
{
    /// <summary>Das Fenster, in dem Hinweise zu einem gemeinsamen Ereignis gehören.</summary>
    public static readonly TimeSpan ClusterGap = TimeSpan.FromMinutes(30);

    /// <summary>Eigene Anlagen werden nicht nochmals ausgewertet, sonst würde der Wächter sich selbst bestätigen.</summary>
    public const string OwnSource = "Angriffserkennung";

    /// <summary>
    /// Any event from this source maps to the decoy rule with weight 12. Alone, that scores 12,
    /// which reaches Intrusion at "normal" (12) and "hoch" (10) sensitivity but only Critical at
    /// "niedrig" (14).
    /// </summary>
    private const string CanaryServiceSource = "Deception";

    /// <summary>
    /// Score adds this once for each distinct stage beyond the first, so indicators from three
    /// stages add 4 points.
    /// </summary>
    public const int PhaseBonus = 2;

    /// <summary>Schwellen je Empfindlichkeit. Eine Warnung ist üblicherweise Gewicht 3, ein Fund 5 – also genügen zwei verschiedene Warnungen für eine Prüfstufe.</summary>
    public static (double Notice, double Suspicious, double Critical, double Intrusion) Thresholds(string sensitivity) =>
        sensitivity.ToLowerInvariant() switch
        {
            "hoch" => (2, 4, 6, 10),
            "niedrig" => (4, 7, 10, 14),
            _ => (3, 5, 8, 12)                               // „normal“
        };

    // --- Ordnung: aus einer Meldung die angegriffene Phase, das Gewicht und einen
    //     kurzen Klartext ziehen. Gewicht: wie einschneidend der Schritt ist. ---

    private static readonly Regex PathRx = new(@"(?i)[A-Z]:\\(?:[^\\/:*?""<>|\r\n]+\\)*[^\\/:*?""<>|\r\n]*?\.(?:exe|dll|scr|bat|cmd|ps1|vbs|js|jse|hta|lnk|msi|jar|com|docm|xlsm|pptm)(?!\w)", RegexOptions.Compiled);
    /// <summary>Linux-Pfade, an denen Angreifer etwas ablegen: /tmp, /dev/shm, /var/tmp, die Benutzerordner und die Systemverzeichnisse.</summary>
    private static readonly Regex UnixPathRx = new(@"(?<![\w/])/(?:tmp|dev/shm|var/tmp|home|run/user|etc|usr|opt|var)/[^\s'""<>|;]+", RegexOptions.Compiled);

    /// <summary>
    /// Windows matches come before Unix matches, and Classify keeps only the first result, so a
    /// Windows path wins when both occur. Unix matches lose trailing dots, commas and closing
    /// parentheses left by sentence punctuation. Duplicates are removed case-insensitively, keeping
    /// the first occurrence.
    /// </summary>
    public static IEnumerable<string> ExtractPaths(string text) =>
        PathRx.Matches(text).Select(m => m.Value.Trim())
            .Concat(UnixPathRx.Matches(text).Select(m => m.Value.Trim().TrimEnd('.', ',', ')')))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    // Reihenfolge der Prüfung: erst die spezifischen Fälle, zuletzt die allgemeinen.
    public static Indicator? Classify(SecurityEvent e)
    {
        // Info-level events produce no indicator, nor do events from this detector itself or from
        // the source "KI".
        if (e.Level == EventLevel.Info || e.Source == OwnSource || e.Source == "KI") return null;

        // Paths are searched in message plus detail, while every rule check below tests only the
        // message.
        var text = string.IsNullOrEmpty(e.Detail) ? e.Message : e.Message + " " + e.Detail;
        var msg = e.Message;
        // For several sources a critical level raises the weight, e.g. a file finding counts 5
        // instead of 3.
        var crit = e.Level == EventLevel.Critical;

        (string Rule, Stage Stage, int Weight, string Text)? hit = e.Source switch
        {
            "Ransomware" when msg.StartsWith("Verdacht") => ("ransomware-slow", Stage.Impact, 8, "Dateien werden nach und nach umbenannt oder geändert – Verdacht auf langsame Verschlüsselung"),
            "Ransomware" => ("ransomware", Stage.Impact, 15, "Viele Dateien wurden in kurzer Zeit geändert – mögliche Verschlüsselung (Ransomware)"),
            "Telemetrie" =>
                msg.StartsWith("Neuer Dienst mit verdächtigem Pfad") ? ("service-susp", Stage.Persistence, 5, "Neuer Windows-Dienst mit verdächtigem Pfad (z. B. Temp- oder Download-Ordner)") :
                msg.StartsWith("Neuer Dienst") ? ("service-new", Stage.Persistence, 2, "Neuer Windows-Dienst installiert") :
                msg.StartsWith("Verdächtiger PowerShell") ? ("powershell", Stage.Execution, 4, "PowerShell-Befehl mit Verschleierung oder Download") :
                msg.StartsWith("Defender hat Schadsoftware") ? ("defender-hit", Stage.Execution, 5, "Microsoft Defender hat Schadsoftware gemeldet") :
                msg.Contains("Echtzeitschutz") ? ("defender-off", Stage.DefenseEvasion, 5, "Defender-Echtzeitschutz wurde ausgeschaltet") :
                msg.StartsWith("Defender-Einstellung") ? ("defender-excl", Stage.DefenseEvasion, 3, "Defender-Ausschluss oder -Einstellung geändert") :
                msg.StartsWith("Geplante Aufgabe") ? ("task-new", Stage.Persistence, e.Level == EventLevel.Warning ? 3 : 1, "Neue geplante Aufgabe erstellt") :
                null,
            "Dateiwächter" or "Downloads" when msg.StartsWith("Download nur teilweise") || msg.StartsWith("Download nicht prüfbar")
                || msg.StartsWith("Downloadordner") || msg.StartsWith("Überwachung des Downloadordners") => null,
            "Dateiwächter" or "Downloads" => ("malware-file", Stage.Delivery, crit ? 5 : 3, crit ? "Schadsoftware in einer Datei erkannt" : "Verdächtige Datei gefunden"),
            "USB" => ("usb", Stage.Delivery, crit ? 5 : 3, crit ? "Schadsoftware auf einem USB-Datenträger" : "Auffälliger USB-Datenträger"),
            "Sicherheitseinstellung" => ("setting", Stage.DefenseEvasion, crit ? 4 : 2, "Sicherheitseinstellung geschwächt"),
            "Integrität" => Integrity(msg, crit),
            "SSH" =>
                msg.StartsWith("Anmeldung nach Fehlversuchen") ? ("ssh-compromise", Stage.CredentialAccess, 12, "SSH-Anmeldung gelang nach vielen Fehlversuchen – das Passwort wurde vermutlich erraten") :
                msg.StartsWith("Angriff auf SSH") ? ("ssh-bruteforce", Stage.CredentialAccess, 4, "Viele fehlgeschlagene SSH-Anmeldungen von einer Adresse (Passwort-Raten)") :
                msg.StartsWith("root-Anmeldung") ? ("ssh-root", Stage.CredentialAccess, 4, "Direkte Anmeldung als root per SSH") :
                null,
            "Konten" =>
                msg.StartsWith("SSH-Schlüssel geändert") || msg.StartsWith("Neue SSH-Schlüssel") ? ("lx-sshkey", Stage.Persistence, 8, "SSH-Schlüssel eines Kontos geändert – erlaubt Anmeldung ohne Passwort") :
                msg.StartsWith("UID-0-Konto") ? ("lx-uid0", Stage.CredentialAccess, 12, "Zusätzliches Konto mit Administratorrechten (UID 0)") :
                msg.StartsWith("Neues Mitglied der Gruppe") ? ("lx-admin-group", Stage.CredentialAccess, 8, "Neues Mitglied einer Administratorgruppe (sudo, docker, …)") :
                msg.StartsWith("Neues Konto") ? ("lx-user-new", Stage.Persistence, 6, "Neues Benutzerkonto angelegt") :
                msg.StartsWith("Geändert") || msg.StartsWith("Konto geändert") ? ("lx-user-changed", Stage.Persistence, 4, "Benutzerkonto verändert (Shell, UID oder Gruppe)") :
                null,
            "Dienste" =>
                // Normale Distributionsmeldungen sind Information und noch kein Indikator.
                // Der sachlich belegte Fall ist ein Dienst, dessen
                // Start-Befehl außerhalb der üblichen Systempfade zeigt.
                msg.Contains("verdächtigem Pfad") ? ("lx-service-susp", Stage.Persistence, 7, "Neuer oder geänderter Dienst startet ein Programm aus /tmp, /dev/shm oder einem Home-Verzeichnis") :
                msg.StartsWith("Neu") || msg.StartsWith("Geändert") ? ("lx-service-new", Stage.Persistence, 3, "Neuer oder geänderter Systemdienst") :
                null,
            "Zeitplan" =>
                // Wie bei den Diensten: ein Eintrag außerhalb der
                // normalen Systempfade ist im Alltag etwas anderes als eine von der
                // Distribution ausgelieferte Sicherung oder Update-Prüfung.
                msg.Contains("verdächtigem Pfad") ? ("lx-cron-susp", Stage.Persistence, 7, "Zeitplan-Eintrag startet ein Programm aus /tmp, /dev/shm oder einem Home-Verzeichnis") :
                msg.StartsWith("Neu") || msg.StartsWith("Geändert") ? ("lx-cron-new", Stage.Persistence, 3, "Neuer oder geänderter Cron-/Timer-Eintrag") :
                null,
            "Netzwerk" when msg.StartsWith("Neuer offener Port") => ("lx-port", Stage.Execution, 3, "Neuer von außen erreichbarer Port"),
            "Dateien" =>
                msg.Contains("ld.so.preload") ? ("lx-preload", Stage.DefenseEvasion, 10, "Bibliothek wird in jeden Prozess geladen (ld.so.preload) – typisch für Rootkits") :
                msg.Contains("sshd_config") ? ("lx-sshd", Stage.DefenseEvasion, 4, "SSH-Konfiguration verändert") :
                msg.Contains("/etc/hosts") ? ("lx-hosts", Stage.DefenseEvasion, 3, "hosts-Datei verändert (Umleitung von Adressen)") :
                msg.StartsWith("Datei") ? ("lx-file", Stage.DefenseEvasion, 3, "Wichtige Systemdatei verändert") :
                null,
            "Sicherung" when msg.Contains("beschädigt") => ("backup-tamper", Stage.Impact, 7, "Die Sicherung ist beschädigt oder wurde verändert"),
            CanaryServiceSource => ("deception", Stage.CredentialAccess, 12, "Ein Köder-Objekt (Falle) wurde berührt – niemand sollte es anfassen"),
            "Defender" =>
                msg.Contains("NICHT behandelt") ? ("defender-active", Stage.Execution, 7, "Defender meldet eine nicht behandelte Bedrohung") :
                msg.Contains("Echtzeitschutz ist aus") ? ("defender-off", Stage.DefenseEvasion, 5, "Defender-Echtzeitschutz ist ausgeschaltet") :
                msg.Contains("Signaturen sind") ? ("defender-old", Stage.DefenseEvasion, 2, "Defender-Signaturen sind veraltet") :
                ("defender-handled", Stage.Execution, 3, "Defender hat eine Bedrohung behandelt (SEC prüft die Spuren)"),
            "Persistenz" =>
                msg.Contains("Autostart") ? ("persist-autostart", Stage.Persistence, crit ? 5 : 2, crit ? "Neuer Autostart-Eintrag mit verdächtigem Pfad" : "Neuer oder geänderter Autostart-Eintrag") :
                msg.Contains("Hosts-Eintrag") ? ("persist-hosts", Stage.DefenseEvasion, 3, "Neuer Eintrag in der hosts-Datei (Umleitung von Adressen)") :
                msg.Contains("Administrator") ? ("persist-admin", Stage.CredentialAccess, 5, "Neues Mitglied der Administratorengruppe") :
                msg.Contains("Aufgabe") ? ("persist-task", Stage.Persistence, crit ? 5 : 3, crit ? "Neue geplante Aufgabe mit verdächtigem Pfad" : "Neue oder geänderte geplante Aufgabe") :
                null,
            _ => null
        };

        // A null from the switch means an unknown source or an unmatched message, so the event
        // yields no indicator.
        if (hit is not (var rule, var stage, var weight, var label)) return null;

        // Only the first extracted path is used, and it may be null when the text names none.
        var path = ExtractPaths(text).FirstOrDefault();
        // The lowercased path is appended to the rule after "|", so the same rule on two files
        // counts as two distinct hints in Score. Scoring there still groups by the part before
        // "|". Evidence is cut to 600 characters.
        return new Indicator(e.EventId, e.Time, rule + (path is null ? "" : "|" + path.ToLowerInvariant()),
            stage, weight, label, path, e.Source, text.Length > 600 ? text[..600] : text);
    }

    /// <summary>
    /// Only messages starting with "Neu:" or "Geändert:" count. The category is the first keyword
    /// found in the lowercased message, in the order shown. Weight is 4 for critical and 2
    /// otherwise, and account changes get one extra point.
    /// </summary>
    private static (string, Stage, int, string)? Integrity(string msg, bool crit)
    {
        if (!msg.StartsWith("Neu:") && !msg.StartsWith("Geändert:")) return null;
        var w = crit ? 4 : 2;
        var lower = msg.ToLowerInvariant();
        return lower.Contains("autostart") ? ("int-autostart", Stage.Persistence, w, "Neuer oder geänderter Autostart-Eintrag")
            : lower.Contains("dienste") ? ("int-service", Stage.Persistence, w, "Neuer oder geänderter Dienst/Treiber")
            : lower.Contains("aufgaben") ? ("int-task", Stage.Persistence, w, "Neue oder geänderte geplante Aufgabe")
            : lower.Contains("hosts") ? ("int-hosts", Stage.DefenseEvasion, w, "hosts-Datei verändert (Umleitung von Adressen)")
            : lower.Contains("konten") ? ("int-account", Stage.CredentialAccess, w + 1, "Neues oder geändertes Benutzerkonto")
            : null;
    }

    /// <summary>Verdichtung. Deterministisch: gleiche Ereignisse liefern dieselben Bilder (und damit denselben Bericht-Schlüssel).</summary>
    public static List<AlertCandidate> Analyze(IEnumerable<SecurityEvent> events, string sensitivity = "normal", DateTime? since = null)
    {
        // The since bound is inclusive, and a null since keeps every event. OrderBy is stable, so
        // indicators with equal times keep their input order.
        var ind = events.Where(e => since is null || e.Time >= since).Select(Classify).OfType<Indicator>().OrderBy(i => i.Time).ToList();
        // An unknown sensitivity string falls back to the "normal" thresholds (3, 5, 8, 12).
        var (notice, low, crit, intrusion) = Thresholds(sensitivity);

        var clusters = new List<List<Indicator>>();
        foreach (var i in ind)
        {
            // Each gap is measured against the last indicator of the newest cluster, not its
            // first, so a cluster can span more than 30 minutes. Indicators at 0, 25 and 50
            // minutes form one cluster, because each gap is 25 minutes at most.
            if (clusters.Count > 0 && i.Time - clusters[^1][^1].Time <= ClusterGap) clusters[^1].Add(i);
            else clusters.Add(new List<Indicator> { i });
        }

        // Zwei Bilder können dasselbe Programm ansprechen (Ausführung und Ausbreitung
        // durch den Wurm): das ist dann ein Bild, nicht zwei.
        for (var a = 0; a < clusters.Count; a++)
            for (var b = a + 1; b < clusters.Count; b++)
            {
                // The path set is rebuilt on each pass because clusters[a] grows as clusters are
                // merged into it.
                var paths = clusters[a].Where(i => i.Path != null).Select(i => i.Path!).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Clusters without any shared path, compared case-insensitively, stay separate.
                if (!clusters[b].Any(i => i.Path != null && paths.Contains(i.Path))) continue;
                clusters[a].AddRange(clusters[b]);
                clusters.RemoveAt(b);
                // Setting b to a makes the loop increment restart at a+1. Clusters already passed
                // over are then checked again against the paths just merged in.
                b = a;
            }

        var result = new List<AlertCandidate>();
        foreach (var cluster in clusters)
        {
            // Merging appends later clusters, so the order must be restored before cluster[0] and
            // cluster[^1] serve as start, end and id source.
            cluster.Sort((l, r) => l.Time.CompareTo(r.Time));
            // Clusters scoring below the Notice threshold yield null and are dropped.
            if (Score(cluster, (notice, low, crit, intrusion)) is { } c) result.Add(c);
        }
        return result;
    }

    private static AlertCandidate? Score(List<Indicator> cluster, (double Notice, double Suspicious, double Critical, double Intrusion) th)
    {
        // One indicator is kept per full rule key (rule plus path), the heaviest one. The list is
        // sorted by weight descending, so distinct[0] is the heaviest hint and supplies the title.
        // Ties keep their time order because the sort is stable.
        var distinct = cluster.GroupBy(i => i.Rule).Select(g => g.OrderByDescending(i => i.Weight).First()).OrderByDescending(i => i.Weight).ToList();
        // Counts distinct stages among the kept hints, which drives PhaseBonus and the summary.
        var phases = distinct.Select(i => i.Stage).Distinct().Count();

        // pro einzelner Wiederholung geht die Wichtigkeit bis zur Deckelung
        // Integrität kommt täglich vor: einzeln meist nicht der Rede wert
        double Group(IEnumerable<Indicator> g) { var l = g.ToList(); return l.Max(x => x.Weight) + Math.Min(2, l.Count - 1); }
        // je Regel zählen die Fälle, nicht die Spalten eines Zeitpunkts
        var byRule = distinct.GroupBy(i => i.Rule.Split('|')[0]).ToList();
        // Group gives the highest weight plus one per further key of the same base rule, capped at
        // +2. For example, malware-file on three paths weighted 3, 3 and 5 gives 5 + 2 = 7. All
        // integrity groups together add at most 4 points.
        var contexts = Math.Min(4, byRule.Where(g => g.First().Source == "Integrität").Sum(Group));
        // Example: powershell 4 (Execution), service-susp 5 (Persistence) and defender-off 5
        // (DefenseEvasion) give 14. Adding 2 × (3 − 1) = 4 makes 18, which is Intrusion at every
        // sensitivity.
        var attack = byRule.Where(g => g.First().Source != "Integrität").Sum(Group) + contexts + PhaseBonus * (phases - 1);
        // Below Notice the cluster produces no alert at all.
        if (attack < th.Notice) return null;

        // Picks the highest threshold the score reaches. Each comparison is inclusive.
        var severity = attack >= th.Intrusion ? AlertSeverity.Intrusion
                     : attack >= th.Critical ? AlertSeverity.Critical
                     : attack >= th.Suspicious ? AlertSeverity.Suspicious
                     : AlertSeverity.Notice;

        // A count suffix is added only when more than one distinct hint exists.
        var title = distinct[0].Text + (distinct.Count > 1 ? $" (+{distinct.Count - 1} weitere Hinweise)" : "");
        // The time span is rounded to whole minutes and never less than 1, so one instant reads as
        // 1 minute.
        var span = (int)Math.Max(1, Math.Round((cluster[^1].Time - cluster[0].Time).TotalMinutes));
        // A single hint gets a cautionary text. Several hints report their count, phases and span.
        var summary = distinct.Count == 1
            ? "Ein einzelner Hinweis. Das kann harmlos sein (z. B. nach einer Installation)."
            : $"{distinct.Count} verschiedene Hinweise aus {phases} Angriffsphase(n) innerhalb von {span} Minute(n). Das Zusammentreffen macht die Lage verdächtiger als jeder Hinweis allein.";

        // Grouping by stage and label merges the same rule on several paths into one bullet. That
        // bullet shows its highest weight and a ×count suffix.
        var bullets = distinct.GroupBy(i => (i.Stage, i.Text))
            .Select(g => $"{PhaseName(g.Key.Stage)}: {g.Key.Text} (Gewicht {g.Max(x => x.Weight)}){(g.Count() > 1 ? $" ×{g.Count()}" : "")}").ToList();

        // The id is "A-" plus the first 10 hex characters of a SHA-256 over the earliest
        // indicator's event id. The same events therefore give the same id. Event ids and evidence
        // texts are deduplicated.
        return new AlertCandidate(
            "A-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cluster[0].EventId)))[..10], cluster[0].Time, cluster[^1].Time,
            severity, attack, title, summary, bullets,
            cluster.Select(i => i.EventId).Distinct().ToList(),
            cluster.Select(i => i.Evidence).Distinct().ToList());
    }

    /// <summary>
    /// Stage values without a German label fall back to their enum name.
    /// </summary>
    public static string PhaseName(Stage s) => s switch
    {
        Stage.Delivery => "Eindringen",
        Stage.Execution => "Ausführung",
        Stage.Persistence => "Festsetzen",
        Stage.DefenseEvasion => "Schutz umgehen",
        Stage.CredentialAccess => "Zugangsdaten/Konten",
        Stage.Impact => "Schaden",
        _ => s.ToString()
    };
}
