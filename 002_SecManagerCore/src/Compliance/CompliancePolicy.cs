using System.IO;
using System.Text.Json;

namespace SecManager.Core.Compliance;

/// <summary>
/// The soft-target policy an administration defines.
/// </summary>
public sealed class CompliancePolicy
{
    public string Name { get; set; } = "SEC Basisschutz";

    /// <summary>IDs of the checks to skip (mostly manual organizational ones).</summary>
    public List<string> DisabledChecks { get; set; } = new();

    /// <summary>Automatic screen lock at the latest after this many seconds.</summary>
    public int MaxScreenLockSeconds { get; set; } = 900;

    /// <summary>Maximum number of local administrators.</summary>
    public int MaxLocalAdmins { get; set; } = 2;

    /// <summary>Security updates not older than this many days.</summary>
    public int MaxUpdateAgeDays { get; set; } = 45;

    /// <summary>AV signature age in days.</summary>
    public int MaxSignatureAgeDays { get; set; } = 7;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static CompliancePolicy Load(string path)
    {
        try
        {
            // A file holding only JSON null yields the default policy instead of a null result.
            return JsonSerializer.Deserialize<CompliancePolicy>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // A missing, unreadable or malformed file falls back to defaults; other failures, such
            // as denied access, still propagate.
            return new();
        }
    }

    public void Save(string path)
    {
        // Resolving the full path first gives a bare file name a parent directory, which must
        // exist before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}
