namespace SecManager.Core.Backup;

/// <summary>
/// The defaults leave backup off, with no sources and an empty target. The intervals and the size
/// cap already hold values, so turning it on alone gives daily runs and a 10 GB cap.
/// </summary>
public sealed class BackupSettings
{
    public bool Enabled { get; set; } = false;
    public List<string> Sources { get; set; } = new();
    public string TargetDir { get; set; } = "";
    public int KeepGenerations { get; set; } = 5;
    // 0 = manuell / reines Änderungs-Backup; >0 = zusätzlich zeitgesteuert
    public int IntervalHours { get; set; } = 24;
    /// <summary>Ziel-Festplatte alle N Stunden prüfen – unabhängig von den Backups. 0 = aus.</summary>
    public int VerifyIntervalHours { get; set; } = 24;
    /// <summary>Obergrenze für den Backup-Ordner in GB. 0 = unbegrenzt (kein automatisches Löschen).</summary>
    public int MaxSizeGb { get; set; } = 10;
    /// <summary>Bei Alarmstufe/Öffnungsverlust sofort ein Backup anstoßen.</summary>
    public bool SnapshotOnAlert { get; set; } = true;
    /// <summary>Gesperrte Dateien (Postfächer etc.) zusätzlich per VSS-Schattenkopie sichern.</summary>
    public bool UseVss { get; set; } = true;
}

public sealed record SourceRoot(string Label, string Root);
