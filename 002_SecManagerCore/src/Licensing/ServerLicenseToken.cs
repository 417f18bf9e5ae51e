using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SecManager.Core.Licensing;

/// <summary>Inhalt einer Server-Lizenz: Lizenzumfang und -dauer.</summary>
public sealed class ServerLicensePayload
{
    /// <summary>Format-Version.</summary>
    public int V { get; set; } = 1;
    /// <summary>Lizenznummer.</summary>
    public string Id { get; set; } = "";
    /// <summary>Kunde, auf den die Lizenz ausgestellt ist.</summary>
    public string Customer { get; set; } = "";
    /// <summary>Edition: „business" oder „custom".</summary>
    public string Edition { get; set; } = "business";
    /// <summary>Die freigeschalteten Funktionen (Kennungen). Leere Liste heißt alle, auch solche,
    /// die erst in neueren Versionen hinzukommen.</summary>
    public List<string> Features { get; set; } = new();
    /// <summary>Ausstellungsdatum (yyyy-MM-dd).</summary>
    public string Issued { get; set; } = "";
    /// <summary>Ablaufdatum (yyyy-MM-dd); leer heißt ohne Ablauf.</summary>
    public string Expires { get; set; } = "";
    /// <summary>Gerätekennung (16 Hexzeichen). Ist sie leer, gilt die Lizenz für jeden Server; ist
    /// sie bei der Ausstellung angegeben, nur für diesen Rechner.</summary>
    public string HostId { get; set; } = "";
}

/// <summary>Ergebnis der Lizenzprüfung.</summary>
public sealed record LicenseVerification(bool Ok, ServerLicensePayload? Payload, string? Error);

/// <summary>Lizenzen für den NEMESIS-Guard-Server: Signatur, Prüfung und Schlüsselerzeugung für den Hersteller.</summary>
public static class ServerLicenseToken
{
    /// <summary>Lizenzen dieses Produkts beginnen damit.</summary>
    public const string Prefix = "SECSRV1.";

    /// <summary>Erzeugt ein neues Schlüsselpaar (privat als PEM, öffentlich als Base64).</summary>
    public static (string PrivatePem, string PublicB64) NewKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKeyPem(), Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Stellt eine Lizenz aus.</summary>
    public static string Sign(ServerLicensePayload p, string privatePem)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privatePem);
        // The signed bytes travel inside the token and Verify checks those exact bytes, so
        // property order or spacing never has to be reproduced.
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(p, J));
        var sig = ecdsa.SignData(body, HashAlgorithmName.SHA256);
        // Token layout: prefix, URL-safe Base64 body, dot, URL-safe Base64 signature.
        return Prefix + B64(body) + "." + B64(sig);
    }

    /// <summary>Prüft eine Lizenz. Eine gültige Signatur heißt noch nicht, daß sie diesen Server abdeckt.</summary>
    public static LicenseVerification Verify(string token, string publicB64,
        DateTime? today = null, string? hostId = null)
    {
        if (string.IsNullOrWhiteSpace(token))
            return new(false, null, "Keine Lizenz eingegeben.");
        // Whitespace anywhere is removed, so a token wrapped across lines still reads.
        token = new string(token.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (!token.StartsWith(Prefix))
            return new(false, null, "Das ist keine NEMESIS-Guard-Lizenz.");
        // Unpadded URL-safe Base64 holds no dot, so exactly two parts are expected.
        var parts = token[Prefix.Length..].Split('.');
        if (parts.Length != 2)
            return new(false, null, "Die Lizenz ist beschädigt.");
        try
        {
            var body = UnB64(parts[0]);
            var sig = UnB64(parts[1]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicB64), out _);
            // The body is parsed only after the signature holds.
            if (!ecdsa.VerifyData(body, sig, HashAlgorithmName.SHA256))
                return new(false, null, "Die Signatur stimmt nicht. Die Lizenz ist gefälscht oder verändert.");
            var p = JsonSerializer.Deserialize<ServerLicensePayload>(body, J);
            if (p is null || p.V != 1) return new(false, null, "Unbekanntes Lizenzformat.");
            // Das Ablaufdatum ist mitsigniert.
            if (p.Expires.Length > 0)
            {
                // From here on the payload is returned even on failure, so its details can be
                // shown.
                if (!DateTime.TryParse(p.Expires, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exp))
                    return new(false, p, "Ungültiges Ablaufdatum.");
                // The expiry day itself still passes when today is a bare date; only a later day
                // fails.
                if ((today ?? DateTime.Today) > exp.Date)
                    return new(false, p, $"Die Lizenz ist am {exp:dd.MM.yyyy} abgelaufen.");
            }
            // Mit einer Kennung nur diesen Server freigeben. Eine Lizenz ohne Kennung gilt überall.
            if (p.HostId.Length > 0 && !string.Equals(p.HostId, hostId, StringComparison.OrdinalIgnoreCase))
                return new(false, p, "Die Lizenz gehört zu einem anderen Server.");
            // Reached only when the licence is unbound or its host id matches ignoring case; a
            // null hostId never matches a bound licence.
            return new(true, p, "");
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            // Any decoding, key or JSON error is reported as damage, without a payload.
            return new(false, null, "Die Lizenz ist beschädigt.");
        }
    }

    /// <summary>Leitet die Server-Kennung (16 Hexzeichen) aus der Maschinenkennung ab.</summary>
    public static string HostId(string machineId)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(machineId.Trim()))).ToLowerInvariant()[..16];

    /// <summary>
    /// Sign and Verify share these options, so property names are camelCase on both sides.
    /// </summary>
    static readonly JsonSerializerOptions J = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Padding restores a multiple of 4: length 10 gets two '=', length 8 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
