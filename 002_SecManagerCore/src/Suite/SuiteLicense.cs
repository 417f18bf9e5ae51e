using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SecManager.Core.Suite;

/// <summary>
/// NEMESIS Shield's own verification of the central suite license token.
/// TALVITIX_LICENSE is the environment variable the token is read from.
/// </summary>
public static class SuiteLicense
{
    public const string Feature = "secmanager";

    // == Trusted verification keys (public, freely distributable) ==
    // Built in so verification works OFFLINE with no file.
    public static readonly (string fp, string pub)[] TrustedKeys = new[] {
        ("63c83b6f15da4e1d",
         "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4tqMFBltlLfy8ygJf++4Hq3TLyY7mL85MMVKsGE638DAyzHsC2c4FUoWd/YB2reYbWfj5Q+vY+8d9K683vuftQ=="),
        ("b209d4966419176d",
         "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEi0/p/XFinDWaYMxWcheQP04ZEscFpU3b3EIwlu2l/0Y+ic14vrrY0PGDnf+LdvPh4zwJ2282vGlVuwRYZflmfw==")
    };

    /// <summary>
    /// True if the token in the environment is structurally valid, signed
    /// by a trusted key, unexpired and grants this product. Never throws.
    /// </summary>
    public static bool GrantsPremium()
        => GrantsPremium(Environment.GetEnvironmentVariable("TALVITIX_LICENSE"),
                         DateTimeOffset.UtcNow, TrustedKeys);

    /// <summary>
    /// The token has four dot-separated parts: the "INZ1" tag, a key id looked up among the
    /// fingerprints, a base64url JSON payload, and a base64url signature over the first three parts
    /// joined by dots.
    /// </summary>
    public static bool GrantsPremium(string? token, DateTimeOffset now,
        IEnumerable<(string fp, string pub)> trusted)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        try
        {
            var parts = token.Trim().Split('.');
            if (parts.Length != 4 || parts[0] != "INZ1") return false;
            // If no fingerprint matches, the default tuple comes back with a null key, so an
            // unknown key id is rejected on the next line.
            var pair = trusted.FirstOrDefault(k => k.fp == parts[1]);
            if (pair.pub == null) return false;

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pair.pub), out _);
            // The signature is checked before the payload is parsed, so JSON from an unsigned
            // token is never read.
            var signedBlob = Encoding.UTF8.GetBytes(string.Join('.', parts[..3]));
            if (!ecdsa.VerifyData(signedBlob, FromB64(parts[3]),
                                  HashAlgorithmName.SHA256,
                                  DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return false;

            using var doc = JsonDocument.Parse(FromB64(parts[2]));
            var root = doc.RootElement;
            // An absent or non-string "expires" leaves the token unexpired.
            if (root.TryGetProperty("expires", out var ex)
                && ex.ValueKind == JsonValueKind.String
                && now > ex.GetDateTimeOffset())
                return false;

            if (!root.TryGetProperty("features", out var feats)
                || feats.ValueKind != JsonValueKind.Array) return false;
            // "*" grants every product. The product name matches case-insensitively.
            return feats.EnumerateArray().Any(f =>
                f.ValueKind == JsonValueKind.String &&
                (f.GetString() == "*"
                 || string.Equals(f.GetString(), Feature, StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception ex) when (ex is FormatException or JsonException
                                      or CryptographicException
                                      or InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Converts base64url to standard base64 and restores padding. A 22-character segment gets (4 -
    /// 22 % 4) % 4 = 2 '=' characters; a length that is a multiple of 4 gets none.
    /// </summary>
    private static byte[] FromB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
