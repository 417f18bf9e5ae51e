using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using SecManager.Core.Linux;

namespace SecManager.Core.Integrity
{
    /// <summary>
    /// Integritätsprüfung gegen eine Grundlinie. Der erste Lauf speichert den aktuellen Zustand
    /// als Grundlinie; jeder weitere vergleicht mit ihr, bis der Nutzer einen neuen Zustand
    /// übernimmt. Die Grundlinie liegt als JSON im Datenordner und übersteht einen Neustart.
    /// </summary>
    public sealed class IntegrityService
    {
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

        private readonly string _path;
        private readonly IReadOnlyList<ICollector> _collectors;

        public Snapshot? Baseline { get; private set; }
        public IntegrityReport? LastReport { get; private set; }

        public IntegrityService(string dataDir, IReadOnlyList<ICollector>? collectors = null)
        {
            _path = Path.Combine(dataDir, "integrity-baseline.json");
            _collectors = collectors ?? DefaultCollectors();
            // Eine beschädigte Grundlinie gilt als fehlend: der nächste Lauf ist wieder ein erster.
            try { Baseline = File.Exists(_path) ? JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(_path)) : null; }
            catch (JsonException) { Baseline = null; }
        }

        /// <summary>Die Collectors des Betriebssystems.</summary>
        private static IReadOnlyList<ICollector> DefaultCollectors() => OperatingSystem.IsWindows()
            ? new ICollector[]
            {
                new SoftwareCollector(), new AutostartCollector(),
            }
            : new ICollector[]
            {
                new LinuxAutostartCollector(), new LinuxServicesCollector(), new LinuxTasksCollector(),
                new LinuxAccountsCollector(), new LinuxHostsCollector(), new LinuxPortsCollector(),
                new LinuxPostureCollector(), new LinuxSoftwareCollector(),
            };

        public IntegrityReport Run(CancellationToken ct = default)
        {
            var items = new List<IntegrityItem>();
            var warnings = new List<string>();
            foreach (var collector in _collectors)
            {
                ct.ThrowIfCancellationRequested();
                // Ein Collector, der scheitert, ist eine Lücke der Prüfung, kein Abbruch.
                try
                {
                    var r = collector.Collect(ct);
                    items.AddRange(r.Items);
                    warnings.AddRange(r.Warnings);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    warnings.Add($"{collector.Category}: {ex.Message}");
                }
            }

            var current = new Snapshot(DateTime.Now, items, warnings);
            var risks = items.Where(i => i.IsRisk).ToList();
            var baseline = Baseline;
            if (baseline is null)
            {
                AcceptAsBaseline(current);
                return LastReport = new IntegrityReport(current, Array.Empty<IntegrityChange>(), risks, true, null);
            }
            return LastReport = new IntegrityReport(current, SnapshotDiff.Compare(baseline, current), risks, false, baseline.Taken);
        }

        /// <summary>Übernimmt einen Snapshot als neue Grundlinie und speichert sie.</summary>
        public void AcceptAsBaseline(Snapshot snapshot)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(snapshot, Json));
            Baseline = snapshot;
        }
    }
}
