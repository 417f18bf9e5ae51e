/*
 * Raises user notifications through NotificationService on a timer. Each RunOnceAsync does work at
 * most about once per half hour, and only while the premium check passes: it turns every non-Ok OS
 * status item into a Status notification, posts one Tip per calendar day, then calls TrimSeen.
 * SendWeekly is not driven by the timer; it condenses the last seven days of the event log into
 * one Report notification. All inputs arrive as delegates, so values such as premium state are
 * read fresh on each run.
 */
using SecManager.Core.Events;
using SecManager.Core.Security;

namespace SecManager.Core.Notifications;

/// <summary>Plant Statushinweise, Tipps und den Wochenbericht.</summary>
public sealed class NotificationScheduler : IDisposable
{
  private readonly NotificationService _n;
  private readonly EventLog _log;
  private readonly Func<bool> _sigLoaded;
  private readonly Func<DateTime?> _sigNewest;
  private readonly Func<DateTime?> _lastIntegrity;
  private readonly Func<Task<IReadOnlyList<StatusItem>>> _osStatus;
  private readonly Func<bool> _isPremium;
  private readonly Func<int?> _complianceScore;
  private System.Threading.Timer? _timer;
  private DateTime _lastStatusCheck = DateTime.MinValue;

  public NotificationScheduler(NotificationService n, EventLog log, Func<bool> sigLoaded, Func<DateTime?> sigNewest, Func<DateTime?> lastIntegrity, Func<Task<IReadOnlyList<StatusItem>>> osStatus, Func<bool> isPremium, Func<int?> complianceScore)
  {
    _n = n; _log = log; _sigLoaded = sigLoaded; _sigNewest = sigNewest; _lastIntegrity = lastIntegrity; _osStatus = osStatus; _isPremium = isPremium; _complianceScore = complianceScore;
  }

  public void Start()
  {
    if (_timer != null) return;   // bereits gestartet
    // The first run comes 60 seconds after Start, then one every 30 minutes; the returned task is
    // discarded, so the timer callback never waits for a run to finish.
    _timer = new System.Threading.Timer(_ => { _ = RunOnceAsync(); }, null, TimeSpan.FromSeconds(60), TimeSpan.FromMinutes(30));
  }
  public void Dispose() { _timer?.Dispose(); _timer = null; }

  public async Task RunOnceAsync(DateTime? at = null)
  {
    var now = at ?? DateTime.Now;

    // Starting from MinValue guarantees the first call runs. After that, at least 29 minutes must
    // have passed since the last stamp, so a 30-minute tick that lands a little early still runs.
    if (now - _lastStatusCheck >= TimeSpan.FromMinutes(29))
    {
      // The stamp is taken before the premium check, so a non-premium run still uses up the
      // 29-minute window.
      _lastStatusCheck = now;
      // Status-Prüfungen sind nur in Premium
      if (_isPremium())
      {
        var os = await _osStatus();
        foreach (var item in os.Where(i => i.State != StatusState.Ok))
          _n.Notify($"status:{item.Title}", NotifyKind.Status, item.State == StatusState.Critical ? EventLevel.Critical : EventLevel.Warning,
            $"Hinweis: {item.Title}", item.Detail, item.ActionHint, TimeSpan.Zero, now);

        // Tipp einmal täglich.
        var key = "tip-" + now.Date.ToString("yyyy-MM-dd");
        if (!SettingsSnapshot.Knows(key))
        {
          // The key contains the date, so it changes once per calendar day and later runs on the
          // same date skip the tip.
          SettingsSnapshot.Remember(key);
          // Tips rotate by day of year: with 12 tips, day 40 gives 40 % 12 = 4, the fifth tip, and
          // the cycle repeats every 12 days.
          var tip = Tips[now.DayOfYear % Tips.Length];
          _n.Notify($"tip:{now.DayOfYear}", NotifyKind.Tip, EventLevel.Info, "Tipp des Tages", tip, null, TimeSpan.FromDays(2), now);
        }
        _n.TrimSeen();
      }
    }
  }

  /// <summary>Erzeugt den Wochenbericht aus den Ereignissen der letzten 7 Tage.</summary>
  public void SendWeekly(DateTime now)
  {
    // Filtering happens after Recent(500), so only those entries can be counted; the seven-day
    // test is inclusive.
    var recent = _log.Recent(500).Where(e => (now - e.Time).TotalDays <= 7).ToList();
    // A download counts only when the source is exactly "Downloads" and the message starts with
    // that prefix.
    var downloads = recent.Count(e => e.Source == "Downloads" && e.Message.StartsWith("Download geprüft"));
    var warnings = recent.Count(e => e.Level == EventLevel.Warning);
    var critical = recent.Count(e => e.Level == EventLevel.Critical);
    var body = $"Letzte 7 Tage: {downloads} Download(s) geprüft, {warnings} Warnung(en), {critical} kritische Meldung(en).";
    if (_complianceScore() is int cs)
      body += $" Compliance: {cs} %.";
    // The level follows the worst count: any critical event gives Critical, otherwise any warning
    // gives Warning, otherwise Info; 0 critical and 3 warnings yields Warning.
    _n.Notify("weekly", NotifyKind.Report, critical > 0 ? EventLevel.Critical : warnings > 0 ? EventLevel.Warning : EventLevel.Info,
      "Ihr Wochenbericht", body, "Ereignisse", TimeSpan.Zero, now);
  }

  public static readonly string[] Tips = new[] {
    "Halten Sie Windows und Ihre Programme aktuell – die meisten Angriffe nutzen bekannte Sicherheitslücken.",
    "Öffnen Sie keine Anhänge unerwarteter E-Mails – auch nicht, wenn der Absender bekannt wirkt, der Text aber ungewöhnlich ist.",
    "Verwenden Sie für jedes Konto ein eigenes Passwort und einen Passwortmanager.",
    "Aktivieren Sie die Zwei-Faktor-Anmeldung überall, wo sie angeboten wird.",
    "Sperren Sie Ihren Bildschirm mit Windows+L, wenn Sie den Platz verlassen.",
    "Sichern Sie wichtige Dateien regelmäßig auf einem Medium, das nicht dauerhaft am PC hängt – das schützt auch vor Verschlüsselungstrojanern.",
    "Prüfen Sie Dokumente vor dem Weitergeben auf Metadaten wie Autor und Bearbeitungsspuren (Werkzeuge → Metadaten).",
    "In öffentlichen WLANs: sensible Anmeldungen nur über ein VPN oder mobile Daten.",
    "Schließen Sie keine unbekannten USB-Sticks an – auch gefundene nicht.",
    "Fahren Sie vor dem Klick mit der Maus über einen Link und prüfen Sie die echte Adresse.",
    "Lassen Sie sich Dateiendungen anzeigen: „Rechnung.pdf.exe“ ist ein Programm, kein Dokument.",
    "Ein Scan ohne Treffer ist keine Garantie – bleiben Sie bei ungewöhnlichem Verhalten Ihres PCs aufmerksam."
  };

  private static readonly string[] Promos = new[] {
    "Mit Premium werden neue Downloads automatisch geprüft und der PC dauerhaft überwacht.",
    "Mit Premium können Sie Dateien im Tresor verschlüsseln und Metadaten aus Dokumenten entfernen.",
    "Mit Premium erstellen Sie Compliance-Berichte und leiten Ereignisse an Ihr SIEM weiter."
  };
}
