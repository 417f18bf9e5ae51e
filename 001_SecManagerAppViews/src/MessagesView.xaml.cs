/*
 * Holds the display data for one row of the messages view.
 */
using System.Windows;
using System.Windows.Media;

namespace SecManager.App.Views;

/// Eine Zeile der Nachrichtenansicht.
public sealed record MessageRow(string Title, string Message, string TimeText,
                                string KindText, Brush Color, string? Target)
{
    /// <summary>
    /// The open button is hidden when the row has no target.
    /// </summary>
    public Visibility OpenVisible => Target is null ? Visibility.Collapsed : Visibility.Visible;
}
