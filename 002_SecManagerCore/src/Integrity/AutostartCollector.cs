/*
 * Gathers the programs Windows starts on its own and returns each one as an integrity item. Each
 * item's key names the location and the entry, and its value is the command line or file path. The
 * scan covers the Run and RunOnce registry keys (Medium), the Winlogon Shell and Userinit values
 * (High) and the files in the user and all-users startup folders (Medium). On other systems it
 * returns empty lists. A startup folder that cannot be read becomes a warning instead of an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading;
using Microsoft.Win32;

namespace SecManager.Core.Integrity
{
    /// <summary>
    /// Autostart unter Windows: Run-/RunOnce-Schlüssel, Winlogon-Shell und die Autostart-Ordner.
    /// Schlüssel ist der Ort mit dem Namen des Eintrags, Wert die gestartete Befehlszeile.
    /// </summary>
    public sealed class AutostartCollector : ICollector
    {
        /// <summary>
        /// Category prefixes every item and warning, and IntegrityService uses it when a collector
        /// throws.
        /// </summary>
        public string Category => "Autostart";

        /// <summary>
        /// Machine keys are read in both the native and the WOW6432Node view. Per-user keys are
        /// read only in the native view.
        /// </summary>
        private static readonly (RegistryHive Hive, string Path)[] RunKeys =
        {
            (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
            (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"),
            (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"),
            (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce"),
            (RegistryHive.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
            (RegistryHive.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"),
        };

        public CollectorResult Collect(CancellationToken ct)
        {
            var items = new List<IntegrityItem>();
            var warnings = new List<string>();
            // Ohne Windows gibt es weder Registry noch Autostart-Ordner.
            if (!OperatingSystem.IsWindows())
                return new CollectorResult(items, warnings);

            foreach (var (hive, path) in RunKeys)
            {
                // Cancellation is checked once per registry key, not inside the folder listing.
                ct.ThrowIfCancellationRequested();
                using var key = Reg.Open(hive, path);
                // A key that Reg.Open does not return is skipped without a warning.
                if (key == null)
                    continue;
                // An entry called Updater in the per-user Run key gets the key
                // "HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run: Updater".
                var where = (hive == RegistryHive.LocalMachine ? "HKLM\\" : "HKCU\\") + path;
                foreach (var name in key.GetValueNames())
                {
                    // Der unbenannte Standardwert startet nichts.
                    if (name.Length == 0)
                        continue;
                    // A value that is null becomes "".
                    items.Add(new IntegrityItem(Category, where + ": " + name,
                        key.GetValue(name)?.ToString() ?? "", Severity.Medium));
                }
            }

            // Winlogon: Shell und Userinit starten bei jeder Anmeldung.
            using (var winlogon = Reg.Open(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"))
            {
                // If the Winlogon key is missing, winlogon is null and neither value is added.
                foreach (var name in new[] { "Shell", "Userinit" })
                    if (winlogon?.GetValue(name) is { } v)
                        items.Add(new IntegrityItem(Category, "Winlogon: " + name, v.ToString() ?? "", Severity.High));
            }

            // Autostart-Ordner des Benutzers und aller Benutzer.
            foreach (var (folder, scope) in new[]
                     {
                         (Environment.SpecialFolder.Startup, "Benutzer"),
                         (Environment.SpecialFolder.CommonStartup, "Alle Benutzer"),
                     })
            {
                var dir = Environment.GetFolderPath(folder);
                // GetFolderPath returns "" when the folder is not available on this system.
                if (dir.Length == 0 || !Directory.Exists(dir))
                    continue;
                try
                {
                    // Only the top level of the folder is listed. Items added before an error in
                    // the listing are kept.
                    foreach (var file in Directory.EnumerateFiles(dir))
                    {
                        // desktop.ini gehört zum Ordner, nicht zum Autostart.
                        if (Path.GetFileName(file).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                            continue;
                        items.Add(new IntegrityItem(Category, $"Autostart-Ordner ({scope}): {Path.GetFileName(file)}",
                            file, Severity.Medium));
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
                {
                    // The warning names the exception type, not its message.
                    warnings.Add($"{Category}: {dir} nicht lesbar ({ex.GetType().Name})");
                }
            }

            return new CollectorResult(items, warnings);
        }
    }
}
