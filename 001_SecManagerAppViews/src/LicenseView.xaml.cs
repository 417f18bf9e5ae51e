/*
 * Shows the active license edition and lets the user activate a code or remove the license.
 * Refresh maps the edition to a title, a detail text with the masked code, and a gradient card
 * colour. It runs at construction, after each activation attempt, and whenever the license service
 * raises Changed. Activation and removal report their outcome in Message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SecManager.Core.Licensing;

namespace SecManager.App.Views;

public partial class LicenseView : UserControl, IRefreshable
{
    public LicenseView()
    {
        InitializeComponent();
        // BeginInvoke queues Refresh on this control's dispatcher, so the controls are updated on
        // the UI thread even if Changed is raised from another thread.
        Services.License.Changed += () => Dispatcher.BeginInvoke(Refresh);
        Refresh();
    }

    public void Refresh()
    {
        var l = Services.License;
        (EditionText.Text, EditionDetail.Text, StatusCard.Background) = l.Edition switch
        {
            Edition.Premium => ("Premium", "Alle Funktionen sind freigeschaltet. Lizenz " + LicenseCode.Mask(l.Code),
                Brush("#16A34A", "#15803D")),
            Edition.Standard => ("Standard", "Lizenz " + LicenseCode.Mask(l.Code) + ". Die Premium-Funktionen sind nicht enthalten.",
                Brush("#2563EB", "#1D4ED8")),
            _ => ("Basis", "Keine Lizenz aktiviert. Premium-Funktionen sind gesperrt.", Brush("#6B7280", "#4B5563"))
        };
        // Any edition other than Premium and Standard falls into the Basis arm. Removal is enabled
        // for every edition except Free.
        RemoveBtn.IsEnabled = l.Edition != Edition.Free;
    }

    static Brush Brush(string from, string to)
    {
        var b = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(from),
                                        (Color)ColorConverter.ConvertFromString(to), 45);
        // Freezing makes the brush read-only, so WPF can share it and use it across threads.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Pressing Enter in the code box triggers the same activation as the button.
    /// </summary>
    void CodeBox_KeyDown(object s, KeyEventArgs e) { if (e.Key == Key.Return) Activate_Click(s!, e!); }

    void Activate_Click(object s, RoutedEventArgs e)
    {
        if (Services.License.Activate(CodeBox.Text))
        {
            Message.Text = $"Lizenz aktiviert: {Services.License.Edition}.";
            Message.Foreground = System.Windows.Media.Brushes.DarkGreen;
            CodeBox.Clear();
        }
        else
        {
            Message.Text = "Ungültiger Lizenzcode.";
            Message.Foreground = System.Windows.Media.Brushes.Firebrick;
        }
        // Runs after both outcomes, so the card always matches the current edition.
        Refresh();
    }

    void Remove_Click(object s, RoutedEventArgs e)
    {
        if (!Ui.Confirm("Die Lizenz von diesem Rechner entfernen? Premium-Funktionen werden gesperrt.")) return;
        Services.License.Remove();
        Message.Text = "Lizenz entfernt.";
        Message.Foreground = System.Windows.Media.Brushes.Black;
    }
}
