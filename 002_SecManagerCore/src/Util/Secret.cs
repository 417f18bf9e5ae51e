using System.Security.Cryptography;
using System.Text;

namespace SecManager.Core.Util;

/// <summary>
/// Protects small secrets (device secret, API key) at rest with AES-GCM. The 256-bit key lives in
/// <see cref="KeyFile"/>, made on first use and readable by its owner only. A protected value is
/// Base64 of nonce, tag and cipher text.
/// </summary>
public static class Secret
{
    /// <summary>Path of the key file; null means the per-user SecManager folder.</summary>
    public static string? KeyFile { get; set; }

    static byte[] Key()
    {
        var path = KeyFile ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SecManager", "secret.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        var key = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, key);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }

    public static string Protect(string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        var blob = new byte[12 + 16 + data.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using var aes = new AesGcm(Key(), 16);
        aes.Encrypt(blob.AsSpan(0, 12), data, blob.AsSpan(28), blob.AsSpan(12, 16));
        return Convert.ToBase64String(blob);
    }

    /// <summary>"" for null or empty input. Text that is not Base64, too short, or not protected
    /// with this key throws <see cref="FormatException"/>; a key file that cannot be read, IOException.</summary>
    public static string Unprotect(string? protectedText)
    {
        if (string.IsNullOrEmpty(protectedText)) return "";
        var blob = Convert.FromBase64String(protectedText.Trim());
        if (blob.Length < 28) throw new FormatException("Geschützter Wert ist zu kurz.");
        var data = new byte[blob.Length - 28];
        try
        {
            using var aes = new AesGcm(Key(), 16);
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), data);
        }
        catch (CryptographicException e) { throw new FormatException("Geschützter Wert passt nicht zum Schlüssel.", e); }
        return Encoding.UTF8.GetString(data);
    }
}
