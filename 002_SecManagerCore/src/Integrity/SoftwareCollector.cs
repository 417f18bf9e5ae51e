/*
 * Collects installed programs from three Uninstall registry locations, one under the current user
 * and two under the local machine, and returns one item per display name with its version as the
 * value. Reg.Open hands back a subkey that the caller owns, or null when the key is missing or
 * access is refused, so missing locations are skipped. A program that appears in more than one
 * location ends up as a single item, whose version comes from the location read last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using Microsoft.Win32;

namespace SecManager.Core.Integrity
{
    /// <summary>
    /// Liest einen Registry-Schlüssel (Windows). null, wenn er fehlt oder nicht geöffnet werden darf.
    /// </summary>
    static class Reg
    {
        public static RegistryKey? Open(RegistryHive hive, string path)
        {
            try
            {
                // Only the base key is disposed here; the opened subkey is a separate handle that
                // the caller must dispose, as the using at its call site does.
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                return root.OpenSubKey(path);
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is System.IO.IOException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Installierte Software (Registry Uninstall).
    /// </summary>
    public sealed class SoftwareCollector : ICollector
    {
        public string Category => "Installierte Software";

        public CollectorResult Collect(CancellationToken ct)
        {
            var apps = new Dictionary<string, IntegrityItem>();
            // The order matters: the same display name found under a later path overwrites the
            // item taken from an earlier one.
            var paths = new (RegistryHive Hive, string Path)[]
            {
                (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                (RegistryHive.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            };

            foreach (var (hive, path) in paths)
            {
                using var root = Reg.Open(hive, path);
                if (root == null)
                    continue;

                foreach (var subName in root.GetSubKeyNames())
                {
                    // Cancellation is checked once per subkey and throws out of Collect, so no
                    // partial result is returned.
                    ct.ThrowIfCancellationRequested();
                    // A subkey that cannot be read for security or access reasons is silently
                    // skipped; any other exception propagates.
                    try
                    {
                        using var sub = root.OpenSubKey(subName);
                        var name = sub?.GetValue("DisplayName")?.ToString();
                        if (string.IsNullOrWhiteSpace(name))
                            continue;
                        // The `as int?` cast yields null for values that are not DWORD, so only a
                        // DWORD equal to 1 hides the entry.
                        if ((sub?.GetValue("SystemComponent") as int?) == 1)
                            continue;

                        // The display name is the key, and the version is the value, or an empty
                        // string when missing; every program gets Severity.Low and no RiskText.
                        apps[name] = new IntegrityItem(
                            Category, name,
                            sub!.GetValue("DisplayVersion")?.ToString() ?? "",
                            Severity.Low);
                    }
                    catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException)
                    {
                    }
                }
            }

            // The warning list is always empty for this collector.
            return new CollectorResult(apps.Values.ToList(), new List<string>());
        }
    }
}
