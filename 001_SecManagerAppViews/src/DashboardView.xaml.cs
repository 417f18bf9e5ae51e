/*
 * Builds the dashboard page: status tiles, a headline summarising their health, a list of recent
 * checks and a list of recent warnings. Clicking a tile or quick-start button passes a page name
 * to the navigate callback given to the constructor. The constructor subscribes to app-state,
 * event-log and license changes and queues each redraw onto the UI thread through the dispatcher.
 * Refresh first draws from data already held, then fetches operating-system security status and
 * rebuilds the tiles once it arrives.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SecManager.Core.Events;
using SecManager.Core.Security;

namespace SecManager.App.Views;

/// <summary>
/// Target is the page name handed to the navigate callback when the tile is clicked. Brush is the
/// tile background.
/// </summary>
public sealed record TileVm(string Title, string Value, string Detail, string Glyph, Brush Brush, string Target);

public partial class DashboardView : UserControl, IRefreshable
{
    /// <summary>
    /// Starts empty, so the five OS tiles show "Prüfe …" until Refresh stores a fetched status.
    /// </summary>
    private IReadOnlyList<StatusItem> _os = Array.Empty<StatusItem>();
    private readonly Action<string> _navigate;

    public DashboardView(Action<string> navigate)
    {
        _navigate = navigate;
        InitializeComponent();

        // Schnellstart-Schaltflächen
        var quick = new (string Label, string Target)[]
        {
            ("Datei prüfen", "Dateiwächter"), ("Integrität prüfen", "Integrität"),
            ("PDFs bearbeiten", "PDF-Werkzeugkasten"), ("Datei suchen", "Dateifinder"),
            ("Datenschutz-Check", "Datenschutz-Check"), ("Meeting starten", "Präsentationsmodus"),
        };
        foreach (var (label, target) in quick)
        {
            var b = new Button { Content = label, Margin = new Thickness(0, 0, 8, 8) };
            // Each handler captures its own target, because the foreach variable is fresh on every
            // iteration.
            b.Click += (_, _) => _navigate(target);
            Actions.Children.Add(b);
        }

        // Change events can be raised off the UI thread, so updates are queued via BeginInvoke
        // rather than touching controls directly.
        AppState.Changed += () => Dispatcher.BeginInvoke(new Action(ShowRuns));
        Services.Events.Raised += _ => Dispatcher.BeginInvoke(new Action(() => { ShowEvents(); BuildTiles(); }));
        Services.License.Changed += () => Dispatcher.BeginInvoke(new Action(BuildTiles));
    }

    /// <summary>
    /// Redraws synchronously first so the page is never blank, then awaits the OS status. On
    /// InvalidOperationException or Win32Exception, _os keeps its previous value and the tiles stay
    /// as drawn.
    /// </summary>
    public async void Refresh()
    {
        ShowRuns();
        ShowEvents();
        BuildTiles();
        Scroll.ScrollToTop();
        try { _os = await new SecurityStatusService().GetStatusAsync(); BuildTiles(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    private void Tile_Click(object sender, MouseButtonEventArgs e)
    {
        // Only elements whose Tag is a string navigate. Any other sender is ignored.
        if (sender is FrameworkElement { Tag: string target }) _navigate(target);
    }

    /// <summary>
    /// Neutral and any unlisted value fall through to grey.
    /// </summary>
    private static Brush Color(Health h) => h switch
    {
        Health.Good => Gradient(("#16A34A", "#15803D")),
        Health.Warning => Gradient(("#F59E0B", "#D97706")),
        Health.Alert => Gradient(("#EF4444", "#B91C1C")),
        _ => Gradient(("#6B7280", "#4B5563")),
    };

    private static Brush Gradient((string A, string B) c)
    {
        var b = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(c.A),
            (Color)ColorConverter.ConvertFromString(c.B), 45);
        // Freezing makes the brush read-only, so WPF can share it without change tracking.
        b.Freeze(); return b;
    }

    private void BuildTiles()
    {
        // The tiles and states lists are filled in step by Add. The license tile is added directly
        // to tiles, so it never counts toward the headline.
        var tiles = new List<TileVm>();
        var states = new List<Health>();
        void Add(string title, string value, string detail, string glyph, Health h, string target)
        { tiles.Add(new TileVm(title, value, detail, glyph, Color(h), target)); states.Add(h); }

        // There are three engine cases: not loaded gives Neutral, zero signatures gives Warning,
        // and otherwise the result is Good or Warning depending on staleness. When Newest is null,
        // the date text is empty.
        var sig = Services.Engine.Signatures;
        // SEC-Engine
        if (!sig.Loaded)
            Add("SEC-Engine", "Lädt …", "Signaturen werden geladen", "\uEA18", Health.Neutral, "Dateiwächter");
        else if (sig.Count == 0)
            Add("SEC-Engine", "Eingeschränkt", "Keine Hash-Signaturen geladen", "\uEA18", Health.Warning, "Dateiwächter");
        else
            Add("SEC-Engine", sig.IsStale() ? "Veraltet" : "Aktiv",
                $"{sig.Count:N0} Signaturen" + (sig.IsStale() ? " – bitte aktualisieren" : ", Stand " + sig.Newest?.ToString("dd.MM.yyyy")),
                "\uEA18", sig.IsStale() ? Health.Warning : Health.Good, "Dateiwächter");

        // Dauerhafte Überwachung
        if (!Services.License.IsPremium)
            Add("Dauerhafte Überwachung", "Premium", "Mit Premium: Integrität und Downloads laufend prüfen", "\uE7B3", Health.Neutral, "Lizenz");
        else
            Add("Dauerhafte Überwachung", Services.Monitor.Running ? "Aktiv" : "Aus",
                Services.Monitor.Running ? "Integrität und Downloads werden geprüft" : "Überwachung ist ausgeschaltet",
                "\uE7B3", Services.Monitor.Running ? Health.Good : Health.Warning, "Integrität");

        // Integrität (letzte Prüfung)
        var integ = Services.Integrity.LastReport;
        if (integ is null)
            Add("Integrität", "Nicht geprüft", "Jetzt prüfen", "\uE9D9", Health.Neutral, "Integrität");
        else
        {
            // For example, 2 changes and 0 risks, with one change at Severity.Alert, give "2
            // Hinweis(e)" and Alert health. Without that alert the health would be Warning.
            int notes = integ.Changes.Count + integ.Risks.Count;
            var ih = notes == 0
                ? Health.Good
                : (integ.Risks.Any(x => x.Severity == Core.Integrity.Severity.Alert)
                   || integ.Changes.Any(x => x.Severity == Core.Integrity.Severity.Alert)
                    ? Health.Alert : Health.Warning);
            Add("Integrität", notes == 0 ? "Unverändert" : $"{notes} Hinweis(e)",
                $"{integ.Changes.Count} Abweichung(en), {integ.Risks.Count} Risiko(en) · {integ.Current.Taken:HH:mm}",
                "\uE9D9", ih, "Integrität");
        }

        // Ereignisse (letzte 24 Std.)
        var evRecent = Services.Events.Recent(300).Where(x => x.Level != EventLevel.Info && (DateTime.Now - x.Time).TotalHours < 24).ToList();
        // evRecent keeps only non-Info events from the last 24 hours among the 300 most recent.
        // Levels at or above Alert count as critical. For example, 3 warnings plus 1 alert give "4
        // Meldung(en)", "1 kritisch" and Alert health.
        int alerts = evRecent.Count(x => x.Level >= EventLevel.Alert);
        Add("Ereignisse (24 Std.)", evRecent.Count == 0 ? "Keine" : $"{evRecent.Count} Meldung(en)",
            alerts > 0 ? $"{alerts} kritisch" : (evRecent.Count == 0 ? "Keine Warnungen" : "Warnungen vorhanden"),
            "\uE81C", alerts > 0 ? Health.Alert : evRecent.Count > 0 ? Health.Warning : Health.Good, "Ereignisse");

        // Compliance (letzter Soll-/Ist-Abgleich)
        var compl = Services.Compliance.LastReport;
        // Without Premium the tile only advertises the feature. A report with Known == 0 is shown
        // as neutral "Unbekannt". Otherwise the score decides the health: 95 gives Good, 75 gives
        // Warning, 60 gives Alert.
        if (!Services.License.IsPremium)
            Add("Compliance", "Premium", "Basislinie prüfen, Berichte erstellen", "\uE73E", Health.Neutral, "Compliance");
        else if (compl is null || compl.Known == 0)
            Add("Compliance", compl is null ? "Nicht geprüft" : "Unbekannt", "Jetzt prüfen", "\uE73E", Health.Neutral, "Compliance");
        else
            Add("Compliance", $"{compl.Score} %", $"{compl.Failed} nicht erfüllt, {compl.UnknownCount} unbekannt · {compl.PolicyName}",
                "\uE73E", compl.Score >= 90 ? Health.Good : compl.Score >= 70 ? Health.Warning : Health.Alert, "Compliance");

        // SIEM-Anbindung
        var siem = Services.Business?.Siem;
        // Business may be null, leaving siem null. With SIEM enabled and no recorded error, the
        // tile then reads "Verbunden" with zero counts.
        if (!Services.License.IsPremium)
            Add("SIEM-Anbindung", "Premium", "Ereignisse an Ihr SIEM weiterleiten", "\uE774", Health.Neutral, "SIEM-Anbindung");
        else if (!Services.Settings.Siem.Enabled)
            Add("SIEM-Anbindung", "Aus", "Nicht eingerichtet", "\uE774", Health.Neutral, "SIEM-Anbindung");
        else if (siem?.LastError is { } serr)
            Add("SIEM-Anbindung", "Gestört", $"{siem.Pending} in Warteschlange · {serr}", "\uE774", Health.Alert, "SIEM-Anbindung");
        else
            Add("SIEM-Anbindung", "Verbunden", $"{siem?.Sent ?? 0} gesendet · {siem?.Pending ?? 0} in Warteschlange", "\uE774", Health.Good, "SIEM-Anbindung");

        foreach (var (area, title, glyph) in new[]
        {
            ("Virenschutz", "Virenschutz (Windows)", "\uE83D"),
            ("Firewall", "Firewall", "\uE785"),
            ("Laufwerksverschlüsselung", "Verschlüsselung", "\uE72E"),
            ("Updates", "Windows-Updates", "\uE895"),
            ("Netzwerk", "Netzwerk (WLAN)", "\uE701"),
        })
        {
            // Statuses are matched by their Area string. A missing area shows as neutral "Prüfe
            // …".
            var s = _os.FirstOrDefault(x => x.Area == area);
            if (s is null) Add(title, "Prüfe …", "Status wird ermittelt", glyph, Health.Neutral, "Sicherheits-Cockpit");
            else Add(title, HealthStyle.Label(s.Health), s.Summary, glyph, s.Health, "Sicherheits-Cockpit");
        }

        // Enterprise reuses the Good gradient, Professional gets blue, and every other edition
        // gets grey.
        var edition = Services.License.Edition;
        tiles.Add(new TileVm("Lizenz", edition.ToString(),
            edition == SecManager.Core.Licensing.Edition.Enterprise ? "Alle Funktionen freigeschaltet"
            : edition == SecManager.Core.Licensing.Edition.Professional ? "Premium nicht enthalten" : "Premium freischalten",
            "\uE735", edition switch
            {
                SecManager.Core.Licensing.Edition.Professional => Gradient(("#2563EB", "#1D4ED8")),
                SecManager.Core.Licensing.Edition.Enterprise => Color(Health.Good),
                _ => Gradient(("#6B7280", "#4B5563")),
            }, "Lizenz"));

        // A new list is assigned on each rebuild, replacing every tile at once.
        Tiles.ItemsSource = tiles;

        int danger = states.Count(s => s == Health.Alert);
        int attention = states.Count(s => s == Health.Warning);
        // The arms are tried in order. For example, 0 alerts and 2 warnings give "2 Hinweis(e) –
        // sonst in Ordnung." whether or not neutral tiles exist. Any alert reaches the last arm.
        Headline.Text = (danger, attention, states.Contains(Health.Neutral)) switch
        {
            (0, 0, false) => "Alles in Ordnung.",
            (0, 0, true) => $"Keine Probleme erkannt – {states.Count(s => s == Health.Neutral)} Bereich(e) nicht ermittelbar oder noch nicht geprüft.",
            (0, _, _) => $"{attention} Hinweis(e) – sonst in Ordnung.",
            _ => $"{danger} Problem(e) und {attention} Hinweis(e) – bitte prüfen.",
        };
    }

    private void ShowRuns()
    {
        // Entries are sorted newest first by When, with each key used as the check's label. An
        // empty collection shows a placeholder line instead.
        Runs.ItemsSource = AppState.Runs.Count == 0
            ? (IEnumerable<string>)["Noch keine Prüfung durchgeführt."]
            : AppState.Runs.OrderByDescending(r => r.Value.When)
                .Select(r => $"{r.Key}: {r.Value.When:dd.MM.yyyy HH:mm} – {r.Value.Summary}").ToList();
    }

    /// <summary>
    /// Takes the 40 most recent events, drops Info entries and keeps the first six. If none remain,
    /// a placeholder line is shown.
    /// </summary>
    private void ShowEvents() => Events.ItemsSource = Services.Events.Recent(40)
        .Where(x => x.Level != EventLevel.Info).Take(6)
        .Select(x => $"{x.Time:dd.MM. HH:mm} [{x.Level}] {x.Message}").ToList() is { Count: > 0 } ev
        ? ev : (IEnumerable<string>)["Keine Warnungen."];
}
