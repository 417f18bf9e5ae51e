using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using SecManager.Core.Privacy;

namespace SecManager.Core.Presentation;

/// <summary>Öffnet Dateien/Seiten und räumt sie auf – "aufgeräumter Desktop".</summary>
public sealed class PresentationService
{
    /// <summary>
    /// Kept for End; stays empty for items the shell hands to an already running process, since
    /// Process.Start then returns null.
    /// </summary>
    private readonly List<Process> _started = new();
    private bool _minimized;

    public bool IsActive => _started.Count > 0 || _minimized;

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

    public StartReport Start(PresentationProfile profile)
    {
        var opened = new List<string>();
        var errors = new List<string>();
        var findings = new List<Finding>();

        // 1) Inhalts-Hygiene: Dokumente auf Datenschutz-Hinweise prüfen, bevor sie gezeigt werden.
        if (profile.CheckDocumentsForSensitiveContent)
        {
            // Only existing files are scanned; URLs and other targets skip the check.
            var docs = profile.Items.Where(File.Exists).ToList();
            if (docs.Count > 0)
            {
                var scan = new PrivacyScanner().Scan(docs);
                findings.AddRange(scan.Findings);
            }
        }

        // 2) Beim Präsentieren alles andere minimieren.
        if (profile.MinimizeOtherWindows)
        {
            // Done before opening, so the new windows show above the cleared desktop.
            ToggleDesktop();   // minimiert alle Fenster
            _minimized = true;
        }

        foreach (var item in profile.Items)
        {
            try
            {
                var psi = new ProcessStartInfo(item) { UseShellExecute = true };
                var p = Process.Start(psi);
                if (p != null) _started.Add(p);
                opened.Add(item);
            }
            catch (Exception ex)
            {
                errors.Add($"{item}: {ex.Message}");
            }
        }
        return new StartReport(opened, errors, findings, _minimized);
    }

    /// <summary>Schließt die geöffneten Programme und stellt den Desktop wieder her.</summary>
    public void End()
    {
        foreach (var p in _started)
        {
            // Errors are ignored so every process still gets disposed.
            try { if (!p.HasExited) p.CloseMainWindow(); } catch { }
            p.Dispose();
        }
        _started.Clear();

        // Win+D toggles; pressing it without a prior minimize would hide everything instead.
        if (_minimized)
        {
            ToggleDesktop();   // Fenster wiederherstellen
            _minimized = false;
        }
    }

    private static void ToggleDesktop()
    {
        // Win + D: zeigt den Desktop / stellt die Fenster wieder her (Simulation per Tastendruck).
        const byte vkLwin = 0x5B, vkD = 0x44;
        const uint keyUp = 0x0002;
        // Win stays held while D is pressed and released.
        keybd_event(vkLwin, 0, 0, 0);
        keybd_event(vkD, 0, 0, 0);
        keybd_event(vkD, 0, keyUp, 0);
        keybd_event(vkLwin, 0, keyUp, 0);
    }
}
