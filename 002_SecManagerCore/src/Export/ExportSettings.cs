/*
 * Carries export options as settable properties whose defaults turn export off, leave the
 * directory empty and select JSON but not syslog.
 */
namespace SecManager.Core.Export;

/// <summary>Kernstück-Einstellungen: reine Daten, kein I/O.</summary>
public sealed class ExportSettings
{
    public bool Enabled { get; set; } = false;
    public string Directory { get; set; } = "";
    public bool Json { get; set; } = true;
    public bool Syslog { get; set; } = false;
    public bool IncludeInfo { get; set; } = false;           // Info-Handlungen mitschreiben
    /// <summary>
    /// The syslog format is a plain string that defaults to rfc5424.
    /// </summary>
    public string SyslogFormat { get; set; } = "rfc5424";
}
