using System.Text.Json;
using CompliancePolicy = SecManager.Core.Compliance.CompliancePolicy;

namespace SecManager.Core.Policy;

/// <summary>Vertrauenswürdiger Schlüssel – Anzeigename plus öffentlicher Schlüssel.</summary>
public sealed class TrustedKey
{
    public string Name { get; set; } = "";
    public string PublicKey { get; set; } = "";
    /// <summary>
    /// Derived from PublicKey and not serialized, so it cannot disagree with the stored key.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string KeyId => ProfileSigner.KeyId(PublicKey);
}

/// <summary>Metadaten des Profils (Name, Herausgeber, Version).</summary>
public sealed class ProfileMeta
{
    public string Name { get; set; } = "Profil";
    public string Description { get; set; } = "";
    public string Issuer { get; set; } = "";
    /// <summary>
    /// Local time at construction; a value in the JSON replaces it.
    /// </summary>
    public DateTime Created { get; set; } = DateTime.Now;
    public int Version { get; set; } = 1;
}

/// <summary>
/// Der signierte Inhalt eines Profils. Einstellungsgruppen liegen als rohes JSON
/// im Wörterbuch; der Compliance-Eintrag ist typisiert.
/// </summary>
public sealed class ProfilePayload
{
    public ProfileMeta Meta { get; set; } = new();
    /// <summary>
    /// Groups stay raw JSON so any group can be carried without a typed class.
    /// </summary>
    public Dictionary<string, JsonElement> Settings { get; set; } = new();
    /// <summary>
    /// Typed, unlike Settings; null when the profile has no compliance entry.
    /// </summary>
    public CompliancePolicy? Compliance { get; set; }
}

/// <summary>Die Signatur eines Profils (Verfahren, Schlüsselkennung, Wert, öffentlicher Schlüssel).</summary>
public sealed record ProfileSignatureData(string Alg, string KeyId, string Value, string PublicKey);

/// <summary>
/// Legt fest, welche Einstellungsgruppen beim Export ins Profil übernommen werden.
/// </summary>
public sealed record ExportOptions(
    string Name, string Description, string Issuer,
    bool Monitoring = true, bool Notifications = true, bool Siem = true,
    bool Heartbeat = true, bool Compliance = true, bool Ai = false);

/// <summary>Ergebnis der Signaturprüfung eines geladenen Profils.</summary>
public enum SignatureStatus { Unsigned, Invalid, ValidUnknownKey, ValidTrusted }

/// <summary>
/// Verification and Sha256 must use RawPayload; re-serializing Payload can change the bytes and
/// break the signature.
/// </summary>
public sealed class LoadedProfile
{
    public required ProfilePayload Payload { get; init; }
    /// <summary>Das, was wirklich signiert wurde.</summary>
    public required string RawPayload { get; init; }
    public ProfileSignatureData? Signature { get; init; }
    public SignatureStatus Status { get; init; }
    public string? SignerName { get; init; }
    public List<string> Warnings { get; } = new();
    /// <summary>SHA-256 des signierten Payloads.</summary>
    public string Sha256 => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(RawPayload)))
        .ToLowerInvariant();
}

/// <summary>Eine einzelne Änderung zwischen dem laufenden System und dem Profil.</summary>
public sealed record ProfileChange(string Key, string Label, string Group,
    string Current, string New, bool Sensitive, bool Weakening);

/// <summary>Was über die zuletzt angewendete Profilfassung hinterlegt ist.</summary>
public sealed class AppliedProfileInfo
{
    /// <summary>
    /// Empty strings by default, so an unset record serializes without nulls.
    /// </summary>
    public string Name { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string Signature { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Source { get; set; } = "";
    public DateTime AppliedAt { get; set; }
}
