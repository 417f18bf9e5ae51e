using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SecManager.Core.Ai;

/// <summary>Dienst-Konto mit Rolle, Benutzername und Passwort.</summary>
public sealed record ServiceAccount(string Role, string UserName, string Password);

/// <summary>
/// Verschlüsselt Dienst-Zugangsdaten mit passphrasengestütztem Schlüssel (AES-256-GCM, PBKDF2,
/// 600.000 Runden) oder speichert sie DPAPI-geschützt. Geschrieben wird die verschlüsselte
/// Form, nie Klartext.
/// </summary>
public static class SealedAccounts
{
    public const string Format = "secaccounts/1";
    public const int MinPassphrase = 12;
    public const int Iterations = 600_000;

    public static string Seal(IReadOnlyList<ServiceAccount> accounts, string passphrase)
    {
        // The minimum length counts UTF-16 characters.
        if (passphrase.Length < MinPassphrase) throw new ArgumentException($"Passphrase: mindestens {MinPassphrase} Zeichen.");
        var salt = RandomNumberGenerator.GetBytes(16);
        // The nonce is 12 bytes and the tag 16. Salt and nonce are fresh on every call, so sealing
        // the same accounts twice gives different output.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var plain = JsonSerializer.SerializeToUtf8Bytes(accounts);
        var cipher = new byte[plain.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        using (var aes = new AesGcm(Key(passphrase, salt), AesGcm.TagByteSizes.MaxSize))
            aes.Encrypt(nonce, plain, cipher, tag, Encoding.ASCII.GetBytes(Format));
        // Salt, nonce and iteration count are stored next to the ciphertext, so a reader can
        // derive the same key.
        return JsonSerializer.Serialize(new
        {
            format = Format,
            kdf = "pbkdf2-sha256",
            iterations = Iterations,
            salt = Convert.ToBase64String(salt),
            nonce = Convert.ToBase64String(nonce),
            tag = Convert.ToBase64String(tag),
            ciphertext = Convert.ToBase64String(cipher),
        });
    }

    /// <summary>
    /// 32 bytes gives the AES-256 key.
    /// </summary>
    private static byte[] Key(string pass, byte[] salt, int it = Iterations)
        => Rfc2898DeriveBytes.Pbkdf2(pass, salt, it, HashAlgorithmName.SHA256, 32);

    /// <summary>Speichert die Konten DPAPI-geschützt (user-seitig verschlüsselt) – die Datei kann
    /// nur dieser Benutzer am selben Gerät entschlüsseln. Liefert die Anzahl der Konten.</summary>
    public static int Store(IReadOnlyList<ServiceAccount> accounts, string path)
    {
        // No extra entropy is passed, so any process running as this user can unprotect the file.
        var blob = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(accounts), null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, blob);
        return accounts.Count;
    }

    /// <summary>Liest eine DPAPI-geschützte Datei (Store) und listet die Rollen/Benutzer auf –
    /// ohne Passwörter auszugeben. Bei Fehlern ist die Liste leer.</summary>
    public static List<string> Describe(string path)
    {
        try
        {
            var raw = File.ReadAllBytes(path);
            var plain = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
            var list = JsonSerializer.Deserialize<List<ServiceAccount>>(plain)!;
            return list.Select(a => a.Role + ": " + a.UserName).ToList();
        }
        catch (Exception e) when (e is IOException or CryptographicException or JsonException)
        {
            // A missing, unreadable, foreign-user or malformed file yields the same empty list as
            // a file with no accounts.
            return [];
        }
    }
}
