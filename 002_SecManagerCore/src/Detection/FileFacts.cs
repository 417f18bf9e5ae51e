using System;

namespace SecManager.Core.Detection;

/// <summary>Vom Sensor geprüfte Tatsachen über eine Datei, nicht die Datei selbst.</summary>
public sealed record FileFacts(
    bool Exists, long Size, DateTime? Created,
    string Sha256, string Signature, string ZoneText, string SourceUrl);
