/*
 * Compares a baseline and a current snapshot item by item and reports what was added, changed or
 * removed. Both item lists are indexed by the pair (Category, Key). The current items are then
 * checked against the baseline, and the baseline items against the current ones. The results are
 * sorted so that the most severe changes come first.
 */
using System.Collections.Generic;
using System.Linq;

namespace SecManager.Core.Integrity
{
    /// <summary>
    /// Vergleicht zwei Snapshots und liefert alle Änderungen.
    /// Reine Logik, kein I/O, gut testbar.
    /// </summary>
    public static class SnapshotDiff
    {
        public static List<IntegrityChange> Compare(Snapshot baseline, Snapshot current)
        {
            // Indizieren nach (Category, Key) – bei Duplikat-Keys innerhalb
            // einer Kategorie gewinnt das erste Element.
            var prev = baseline.Items
                .GroupBy(i => (i.Category, i.Key))
                .ToDictionary(g => g.Key, g => g.First());

            // The current snapshot is indexed the same way, so a duplicate key on either side is
            // reduced to its first item before any comparison.
            var cur = current.Items
                .GroupBy(i => (i.Category, i.Key))
                .ToDictionary(g => g.Key, g => g.First());

            var result = new List<IntegrityChange>();

            // Hinzugefügt / geändert
            foreach (var (key, item) in cur)
            {
                // A key that is absent from the baseline counts as Added, with Before left null.
                if (!prev.TryGetValue(key, out var old))
                {
                    result.Add(new IntegrityChange(
                        ChangeKind.Added, item.Category, item.Key,
                        Before: null, After: item.Value, item.Severity));
                }
                else if (old.Value != item.Value)
                {
                    // Only a difference in Value makes a Changed entry; a change of Severity or
                    // RiskText alone is not reported, and the new item's severity is used.
                    result.Add(new IntegrityChange(
                        ChangeKind.Changed, item.Category, item.Key,
                        Before: old.Value, After: item.Value, item.Severity));
                }
            }

            // Entfernt
            foreach (var (key, item) in prev)
            {
                if (!cur.ContainsKey(key))
                {
                    // A Removed change takes its severity from the baseline item, because no
                    // current item exists.
                    result.Add(new IntegrityChange(
                        ChangeKind.Removed, item.Category, item.Key,
                        Before: item.Value, After: null, item.Severity));
                }
            }

            // The order is highest severity first, then category, then key; for example, a High
            // change in any category comes before a Low one.
            return result
                .OrderByDescending(c => c.Severity)
                .ThenBy(c => c.Category)
                .ThenBy(c => c.Key)
                .ToList();
        }
    }
}
