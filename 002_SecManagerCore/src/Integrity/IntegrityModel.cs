using System;
using System.Collections.Generic;

namespace SecManager.Core.Integrity
{
    // ============================================================
    // SecManager – Integritäts- & Änderungseinheit
    // Datenmodell + gemeinsame Abweichungs-Signatur
    // ============================================================

    /// <summary>Gewicht eines Eintrags oder einer Änderung, aufsteigend.</summary>
    public enum Severity
    {
        Info,
        Low,
        Medium,
        High,
        /// <summary>Name der Oberfläche für die höchste Stufe.</summary>
        Alert = High,
    }

    /// <summary>Art einer Änderung gegenüber der Grundlinie.</summary>
    public enum ChangeKind { Added, Changed, Removed }

    /// <summary>Eine Quelle des Snapshots (Autostart, Dienste, Ports, …).</summary>
    public interface ICollector
    {
        string Category { get; }
        CollectorResult Collect(System.Threading.CancellationToken ct);
    }

    /// <summary>
    /// Ein einzelnes Prüfergebnis aus einem Collector.
    /// `Category` = Collector/Kategorie (Hardening, Dienste, Ports, …),
    /// `Key`      = stabiler Schlüssel innerhalb der Kategorie,
    /// `Value`    = aktueller Zustand,
    /// `RiskText` != null  → markierte Abweichung (dieses Element ist ein
    ///              echtes "Risiko", nicht nur ein Snapshot-Eintrag).
    /// </summary>
    public sealed record IntegrityItem(
        string   Category,
        string   Key,
        string   Value,
        Severity Severity,
        string?  RiskText = null)
    {
        /// <summary>
        /// Only null marks a plain snapshot entry; an empty RiskText still counts as a risk.
        /// </summary>
        public bool IsRisk => RiskText != null;
    }

    /// <summary>
    /// Ein kompletter Integritäts-Snapshot.
    /// </summary>
    public sealed record Snapshot(
        DateTime             Taken,
        List<IntegrityItem>  Items,
        List<string>         Warnings);

    /// <summary>
    /// Eine einzelne Änderung zwischen zwei Snapshots.
    /// </summary>
    public sealed record IntegrityChange(
        ChangeKind Kind,
        string     Category,
        string     Key,
        string?    Before,
        string?    After,
        Severity   Severity)
    {
        // Gemeinsame Abweichungs-Signatur.
        public string Signature => $"{Kind}|{Category}|{Key}|{After}";
    }

    /// <summary>
    /// Ergebnis einer Integritätsprüfung – alles was ein Consumer braucht.
    /// </summary>
    public sealed record IntegrityReport(
        Snapshot                      Current,
        IReadOnlyList<IntegrityChange> Changes,
        IReadOnlyList<IntegrityItem>   Risks,     // Items aus IsRisk = true in Current
        bool                          FirstRun,
        DateTime?                     BaselineTaken);

    /// <summary>Gesammelte Prüfergebnisse eines Collectors.</summary>
    public sealed record CollectorResult(
        List<IntegrityItem> Items,
        List<string>        Warnings);
}
