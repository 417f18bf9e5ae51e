using System;

namespace SecManager.Core.Detection;

/// <summary>Vom Sensor geprüfte Tatsachen über eine Datei, nicht die Datei selbst.</summary>
public sealed record FileFacts(
    bool Exists, long Size, DateTime? Created,
    string Sha256, string Signature, string ZoneText, string SourceUrl);

/// <summary>Was der Angriffsweg über eine Datei auf dem Rechner nachsieht.</summary>
public interface IFileProbe
{
    FileFacts Facts(string path);
    bool IsRunning(string path);
    bool IsRemovable(string path);
    IReadOnlyList<string> Neighbors(string path, DateTime around, TimeSpan window, int max);
}
