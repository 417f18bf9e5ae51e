using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SecManager.Core.Backup;

/// <summary>One file inside a backup generation.</summary>
/// <param name="Label">The source root it belongs to.</param>
/// <param name="Rel">Path relative to that root.</param>
/// <param name="Size">Length in bytes at capture.</param>
/// <param name="ModifiedUtc">Last write time at capture.</param>
/// <param name="Sha256">Content hash, or null.</param>
/// <param name="Stored">Relative path of the stored copy inside the generation folder, or null.</param>
public sealed record BackupEntry(string Label, string Rel, long Size, DateTime ModifiedUtc, string? Sha256, string? Stored);

/// <summary>Summary of one backup generation.</summary>
public sealed record BackupGeneration(string Id, DateTime TimeUtc, string Kind, string Reason, int Files, int Stored,
    long Bytes, bool Complete, bool Verified, DateTime? VerifiedUtc, bool Rescue, string ManifestSha256);

/// <summary>manifest.json inside a generation folder.</summary>
public sealed class BackupManifest
{
    /// <summary>
    /// A manifest missing these text fields reads back as empty strings, not null, because
    /// System.Text.Json keeps initializer values for absent properties.
    /// </summary>
    public string Id { get; set; } = "";
    public DateTime TimeUtc { get; set; }
    public string Kind { get; set; } = "";
    public string Reason { get; set; } = "";
    /// <summary>
    /// An absent list stays empty, but an explicit JSON null still replaces it with null.
    /// </summary>
    public List<SourceRoot> Sources { get; set; } = new();
    public List<BackupEntry> Entries { get; set; } = new();
    /// <summary>
    /// Absent from the JSON means false, so such a generation reads as incomplete.
    /// </summary>
    public bool Complete { get; set; }
}

/// <summary>Result of verifying one generation's health.</summary>
/// <param name="Checked">Total entries examined.</param>
/// <param name="Missing">Entries whose stored copy is gone.</param>
/// <param name="Corrupt">Entries whose stored copy's hash no longer matches.</param>
/// <param name="ManifestChanged">manifest.json no longer matches its recorded hash.</param>
public sealed record VerifyResult(string Id, int Checked, int Missing, int Corrupt, bool ManifestChanged)
{
    /// <summary>
    /// Checked plays no part, so a generation with zero entries and an unchanged manifest still
    /// counts as Ok.
    /// </summary>
    public bool Ok => Missing == 0 && Corrupt == 0 && !ManifestChanged;
}

/// <summary>Report-only summary of whether the backup folder is kept separate.</summary>
public sealed record IsolationInfo(bool Separate, string Description);
