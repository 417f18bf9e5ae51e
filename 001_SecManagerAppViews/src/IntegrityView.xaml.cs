/*
 * Shows integrity checks against a stored baseline and edits the monitoring settings. The
 * constructor and Refresh show the service's last report. Run_Click runs a new check off the UI
 * thread and passes the result to Show, which fills the grids, tab headers and status line. The
 * settings handlers write to Services.Settings, save it, and restart the monitor. Baseline_Click
 * accepts the displayed snapshot and then starts a new check.
 */
using System.Windows;
using System.Windows.Controls;
using SecManager.Core;
using SecManager.Core.Events;
using SecManager.Core.Integrity;

namespace SecManager.App.Views;

public partial class IntegrityView : UserControl, IRefreshable
{
    /// <summary>
    /// The report currently on screen. Refresh compares against it by reference, and Baseline_Click
    /// takes the snapshot to accept from it.
    /// </summary>
    IntegrityReport? _report;
    /// <summary>
    /// True only while LoadSettings fills the controls, so Settings_Click ignores changes made by
    /// code rather than by the user.
    /// </summary>
    bool _loading;

    public IntegrityView()
    {
        InitializeComponent();
        LoadSettings();

        // Den zuletzt gezeigten Bericht wiederverwenden, damit ein Seitenwechsel nie ohne
        // Ergebnis dasteht; gibt es keinen, den Zustand ehrlich benennen.
        var last = Services.Integrity.LastReport;
        if (last is not null) { Show(last); return; }

        Status.Text = Services.Integrity.Baseline is null
            ? "Noch keine Grundlinie. Mit „Jetzt prüfen“ wird der aktuelle Zustand als Ausgangspunkt gespeichert."
            : $"Grundlinie vom {Services.Integrity.Baseline.Taken:dd.MM.yyyy HH:mm}. Noch keine Prüfung seit dem Start.";
    }

    public void Refresh()
    {
        // Wurde eine Prüfung im Hintergrund abgeschlossen, hier anzeigen statt wegwerfen.
        var last = Services.Integrity.LastReport;
        // The reference comparison skips re-rendering when the service still holds the same report
        // object that is already shown.
        if (last is not null && !ReferenceEquals(last, _report)) Show(last);
    }

    void LoadSettings()
    {
        _loading = true;
        var s = Services.Settings;
        MonitorBox.IsChecked = s.MonitorEnabled;
        DownloadBox.IsChecked = s.DownloadScanEnabled;
        IntervalBox.Text = s.IntegrityIntervalMinutes.ToString();
        // Clearing first forces the list to rebind. WatchFolders is the same list instance changed
        // in place, so assigning the identical reference again would not refresh the view.
        Folders.ItemsSource = null;
        Folders.ItemsSource = s.WatchFolders;
        _loading = false;
    }

    void Settings_Click(object? s, RoutedEventArgs e)
    {
        if (_loading) return;

        // Premium: dauerhafte Überwachung und Download-Prüfung.
        if ((MonitorBox.IsChecked == true || DownloadBox.IsChecked == true)
            && !Services.License.IsPremium)
        {
            // The prompt's result is not used here. LoadSettings resets both boxes to the stored
            // values, which undoes the user's tick.
            Services.RequirePremium("Dauerhafte Überwachung und Download-Prüfung");
            LoadSettings();
            return;
        }

        var st = Services.Settings;
        st.MonitorEnabled = MonitorBox.IsChecked == true;
        st.DownloadScanEnabled = DownloadBox.IsChecked == true;
        // Non-numeric input or intervals below 5 are rejected, and the box shows the stored value
        // again. For example, "3" leaves the saved interval unchanged, while "15" is stored.
        if (int.TryParse(IntervalBox.Text, out var min) && min >= 5) st.IntegrityIntervalMinutes = min;
        else IntervalBox.Text = st.IntegrityIntervalMinutes.ToString();
        st.Save();
        // The monitor is restarted only after Save, so the settings object already holds the new
        // values.
        Services.Monitor.Restart();
    }

    void AddFolder_Click(object s, RoutedEventArgs e)
    {
        if (!Services.RequirePremium("Überwachte Ordner")) return;
        var folder = Ui.PickFolder("Ordner auswählen");
        // A cancelled picker gives null. A folder already in the list is ignored, so each folder
        // appears once.
        if (folder is null || Services.Settings.WatchFolders.Contains(folder)) return;
        Services.Settings.WatchFolders.Add(folder);
        Services.Settings.Save();
        LoadSettings();
    }

    void RemoveFolder_Click(object s, RoutedEventArgs e)
    {
        // Does nothing when no row is selected.
        if (Folders.SelectedItem is not string folder) return;
        Services.Settings.WatchFolders.Remove(folder);
        Services.Settings.Save();
        LoadSettings();
    }

    async void Run_Click(object s, RoutedEventArgs e)
    {
        // Disabling the button keeps a second check from starting while one is running.
        RunBtn.IsEnabled = false;
        Status.Foreground = System.Windows.Media.Brushes.Black;
        Status.Text = "Prüfe … (kann einige Sekunden dauern)";
        try
        {
            // Task.Run keeps the possibly slow check off the UI thread. After the await, execution
            // continues on the UI thread, where the controls can be updated.
            var report = await System.Threading.Tasks.Task.Run(() => Services.Integrity.Run());
            Show(report);
            AppState.Record("Integrität", $"{report.Changes.Count} Abweichungen, {report.Risks.Count} Risiken");
        }
        catch (Exception ex) when (ex is System.IO.IOException
                                     or UnauthorizedAccessException
                                     or InvalidOperationException)
        {
            // Only IO, access and invalid-operation errors are shown in the status line. Other
            // exceptions are not caught here.
            Status.Text = "Prüfung fehlgeschlagen: " + ex.Message;
            Status.Foreground = System.Windows.Media.Brushes.Firebrick;
        }
        finally
        {
            // Auch bei unerwarteten Fehlern darf die Schaltfläche nicht dauerhaft gesperrt bleiben.
            RunBtn.IsEnabled = true;
        }
    }

    void Show(IntegrityReport r)
    {
        _report = r;
        ChangesGrid.ItemsSource = r.Changes;
        RisksGrid.ItemsSource = r.Risks;
        ChangesTab.Header = $"Abweichungen ({r.Changes.Count})";
        RisksTab.Header = $"Risiken ({r.Risks.Count})";
        // A new baseline is offered only after a comparison that found changes. On a first run the
        // snapshot has just been stored.
        BaseBtn.IsEnabled = !r.FirstRun && r.Changes.Count > 0;

        var warnings = r.Current.Warnings;
        Warnings.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The text is set even when the block is collapsed, so it is ready whenever warnings
        // appear.
        Warnings.Text = "Lücken in der Prüfung (nicht ermittelt):\n" + string.Join("\n", warnings);

        (Status.Text, Status.Foreground) = (r.FirstRun, r.Changes.Count, r.Risks.Count) switch
        {
            (true, _, _) => ("Erste Aufnahme gespeichert. Prüfen Sie die Risiken – sie gelten unabhängig von der Grundlinie.", System.Windows.Media.Brushes.Black),
            (false, 0, 0) => ($"Keine Abweichung von der Grundlinie ({r.BaselineTaken:dd.MM.yyyy HH:mm}), keine Risiken.", System.Windows.Media.Brushes.DarkGreen),
            _ => ($"{r.Changes.Count} Abweichung(en) von der Grundlinie, {r.Risks.Count} Risiko(en).", System.Windows.Media.Brushes.DarkOrange)
        };
        // The status chosen above is black for a first run whatever the counts, green for 0
        // changes and 0 risks, and orange otherwise (for example 2 changes and 1 risk). The gap
        // count is appended to any of these.
        if (warnings.Count > 0) Status.Text += $" Prüfung hat {warnings.Count} Lücke(n).";
    }

    void Baseline_Click(object s, RoutedEventArgs e)
    {
        // There is nothing to accept until a report is shown.
        if (_report is null) return;
        if (!Ui.Confirm("Der aktuelle Zustand wird als vertrauenswürdig übernommen. Bitte vorher alle Abweichungen geprüft haben.\nFortfahren?")) return;
        // Accepts the snapshot held in the displayed report, not a newly taken one.
        Services.Integrity.AcceptAsBaseline(_report.Current);
        Services.Events.Write(EventLevel.Info, "Integrität", "Grundlinie vom Nutzer neu bestätigt.");
        // Gleich erneut prüfen, damit die Anzeige zur neuen Grundlinie passt.
        Run_Click(s, e);
    }
}
