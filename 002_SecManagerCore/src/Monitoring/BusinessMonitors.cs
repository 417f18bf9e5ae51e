using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Siem;

namespace SecManager.Core.Monitoring;

/// <summary>
/// Buendelt die Hintergrund-Dienste, die erst im Premium-Stand laufen. Im
/// kostenlosen Stand bleiben alle stehen — nach Ablauf also auch ein zuvor
/// aktiver Ransomware-Schutz.
/// </summary>
public sealed class BusinessMonitors : IDisposable
{
    readonly AppSettings _s;
    readonly Func<bool> _isPremium;

    public UsbWatcher? Usb { get; }
    public RansomwareDetector? Ransomware { get; }
    public HeartbeatService? Heartbeat { get; }
    public SiemForwarder? Siem { get; }

    public BusinessMonitors(AppSettings s, ScanEngine engine, EventLog log,
                            SiemForwarder? siem, HeartbeatService? heartbeat, Func<bool> isPremium)
    {
        _s = s; _isPremium = isPremium;
        Siem = siem;
        Heartbeat = heartbeat;
        Usb = new UsbWatcher(() => _s.UsbAutoScan, engine, log);
        Ransomware = new RansomwareDetector(log);
    }

    public void Restart()
    {
        Stop();
        // Stop runs first, so when premium is lost every service stays down, including an already
        // running ransomware watch.
        if (!_isPremium()) return;

        // The constructor accepts null for Siem and heartbeat; a missing one is skipped here and
        // in Stop.
        Siem?.Start();
        Heartbeat?.Start();

        if (_s.UsbWatchEnabled) Usb!.Start();
        if (_s.RansomwareWatch)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Documents, Desktop and Pictures under the profile are always watched. Missing or
            // duplicate folders are dropped by Start.
            Ransomware!.Start(new[] { Path.Combine(home, "Documents"), Path.Combine(home, "Desktop"),
                                      Path.Combine(home, "Pictures"), }.Concat(_s.WatchFolders));
        }
    }

    public void Stop()
    {
        Siem?.Stop();
        Heartbeat?.Stop();
        Usb!.Stop();
        Ransomware!.Stop();
    }

    public void Dispose() => Stop();
}
