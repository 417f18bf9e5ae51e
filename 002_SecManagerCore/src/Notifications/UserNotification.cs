using SecManager.Core.Events;

namespace SecManager.Core.Notifications;

public sealed record UserNotification(DateTime Time, NotifyKind Kind, EventLevel Level, string Title, string Message, string? Target);

/// <summary>What a notification is about; each kind has its switch in NotifySettings.</summary>
public enum NotifyKind { Security, Status, Report, Tip, Promo }

/// <summary>
/// Every switch starts enabled except UseWindowsToast.
/// </summary>
public sealed class NotifySettings
{
  /// <summary>Nativer Windows-Toast statt des App-Popups.</summary>
  public bool UseWindowsToast { get; set; }
  /// <summary>App-eigenes Popup unten rechts.</summary>
  public bool Popups { get; set; } = true;
  /// <summary>
  /// These are per-kind switches, one for each NotifyKind used by the scheduler.
  /// </summary>
  public bool Security { get; set; } = true;
  public bool Status { get; set; } = true;
  public bool Report { get; set; } = true;
  public bool Tips { get; set; } = true;
  public bool Promo { get; set; } = true;
}
