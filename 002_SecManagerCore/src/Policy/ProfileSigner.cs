/*
 * Signs profile text with ECDSA P-256 and checks signatures, passing keys and signatures as Base64
 * strings. Sign and Verify both hash the UTF-8 bytes of the text with SHA-256 and use the
 * fixed-length signature format, so a check succeeds only on byte-identical text.
 */
using System.Security.Cryptography;
using System.Text;

namespace SecManager.Core.Policy;

/// <summary>
/// Signiert und prüft Profile mit ECDSA P-256 (ES256). Der private Schlüssel liegt als
/// PKCS#8-PEM vor, der öffentliche als Base64-kodierte SubjectPublicKeyInfo.
/// </summary>
public static class ProfileSigner
{
    public const string Algorithm = "ES256";

    /// <summary>Erzeugt ein neues Schlüsselpaar (privat als PEM, öffentlich als Base64).</summary>
    public static (string privatePem, string publicKey) GenerateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKeyPem(), Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    public static string PublicKeyFromPrivate(string privatePem)
    {
        using var ecdsa = ECDsa.Create();
        // Reads the PKCS#8 PEM produced by GenerateKeyPair.
        ecdsa.ImportFromPem(privatePem);
        return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Kurze, lesbare Kennung eines Schlüssels. Eine ungültige Base64-Zeichenkette
    /// liefert "ungültig".</summary>
    public static string KeyId(string publicKey)
    {
        try
        {
            // Keeps the first 16 hex digits, i.e. the first 8 bytes of the hash of the decoded
            // key, in lowercase.
            return Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(publicKey)))[..16].ToLowerInvariant();
        }
        catch (FormatException)
        {
            return "ungültig";
        }
    }

    public static string Sign(string payloadText, string privatePem)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privatePem);
        // For P-256 this format yields 64 bytes (r then s) rather than DER.
        return Convert.ToBase64String(ecdsa.SignData(Encoding.UTF8.GetBytes(payloadText), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    public static bool Verify(string payloadText, string signature, string publicKey)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            // Expects the DER SubjectPublicKeyInfo bytes that GenerateKeyPair exports as Base64.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(payloadText), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            // A malformed key or signature counts as a failed check instead of throwing.
            return false;
        }
    }
}
