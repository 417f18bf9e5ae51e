/*
 * Defines mutable settings with preset defaults, plus an immutable positional record carrying
 * paths, counts, a byte total and warnings.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO.Compression;

namespace SecManager.Core.Forensics;

public sealed class EvidenceOptions
{
    public bool IncludeOriginals { get; set; }
    /// <summary>
    /// Defaults to true, while IncludeOriginals starts false.
    /// </summary>
    public bool IncludeEvents { get; set; } = true;
    /// <summary>
    /// Defaults to 25, and the setter accepts any int.
    /// </summary>
    public int MaxSamples { get; set; } = 25;
    /// <summary>
    /// Per-file cap of 10 MiB.
    /// </summary>
    public long MaxFileBytes { get; set; } = 10 * 1024 * 1024;
    /// <summary>
    /// Cap on total bytes of 150 MiB.
    /// </summary>
    public long MaxTotalBytes { get; set; } = 150L * 1024 * 1024;
}

/// <summary>
/// Its eight values are fixed at construction, and equality compares them member by member.
/// </summary>
public sealed record EvidenceResult(
    string ZipPath,
    string ZipSha256,
    int Samples,
    int Notes,
    int Excluded,
    int EncryptedFound,
    long Bytes,
    IReadOnlyList<string> Warnings);
