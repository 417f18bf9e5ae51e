namespace SecManager.Core.Deception;

/// <summary>
/// Einstellungen der Köder-Dateien.
/// </summary>
public sealed class DeceptionSettings
{
    /// <summary>Ob die Köder ausgelegt sind.</summary>
    public bool Enabled { get; set; }

    /// <summary>Ablageorte für die Köder-Dateien.</summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2227:Collection properties should be read only", Justification = "Von der Datenhaltung zum Laden der Einstellungen befüllt.")]
    public List<string> Folders { get; set; } = new();

    /// <summary>Ob der Köder-Registrierungsschlüssel angelegt wird.</summary>
    public bool RegistryBait { get; set; } = true;
}

/// <summary>Art eines Köders: Datei in einem der Ordner oder Registrierungsschlüssel.</summary>
public enum CanaryKind { File, Registry }

/// <summary>Was ausgelegt wurde.</summary>
/// <param name="Kind">Art des Köders.</param>
/// <param name="Location">Ort (Pfad bzw. Registrierungsschlüssel).</param>
/// <param name="Fingerprint">Prüfkennung des ausgelegten Inhalts.</param>
/// <param name="Created">Zeitpunkt der Auslage.</param>
public sealed record CanaryItem(CanaryKind Kind, string Location, string Fingerprint, DateTime Created);

/// <summary>Ein ausgelöster Köder.</summary>
public sealed record CanaryHit(CanaryItem Item, string What, DateTime Time);
