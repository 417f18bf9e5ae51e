using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SecManager.Core.Licensing;

/// <summary>
/// Ausstellung von Lizenzen für den NEMESIS-Guard-Server und Prüfung des Herstellerschlüssels.
/// Der öffentliche Schlüssel liegt fest im Programm; der private Schlüssel bleibt beim Hersteller.
/// </summary>
public static class ServerLicenseIssuer
{
    /// <summary>Im Programm fester öffentlicher Schlüssel (ECDSA P-256, Base64).</summary>
    public const string ProductPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJv/0BEE9/LUj2Gd957ZwmOfcpa2NhmJQuZFfhpAQte/2YwkzPBjcIwuV/SRwVwaBzJYYFGL8cadhjIazzzX/xg==";

    /// <summary>Stellt eine Lizenz aus; der Grund bei einem Fehler steht im zweiten Rückgabewert.</summary>
    public static (ServerLicensePayload? Payload, string? Error) Create(
        string customer, IEnumerable<string> features, DateTime? expires, string hostId,
        DateTime? today = null)
    {
        customer = (customer ?? "").Trim();
        if (customer.Length == 0)
            return (null, "Der Kundenname fehlt.");
        if (customer.Length > 100 || customer.Any(char.IsControl))
            return (null, "Der Kundenname ist zu lang oder enthält Steuerzeichen.");

        // Duplicates go first, so choosing every catalog entry once counts as the full Business
        // edition.
        var wanted = (features ?? Array.Empty<string>()).Distinct().ToList();
        if (wanted.Any(x => !ServerFeatureCatalog.Known(x)))
            return (null, "Unbekannte Funktion in der Auswahl.");

        // A fixed date can be passed in; it also becomes the issue date.
        var heute = (today ?? DateTime.Today).Date;
        if (expires is { } ab && ab.Date < heute)
            return (null, "Das Ablaufdatum liegt in der Vergangenheit.");
        // Expiry must lie between today and 20 years ahead; null means no expiry.
        if (expires is { } spaet && spaet.Date > heute.AddYears(20))
            return (null, "Das Ablaufdatum liegt mehr als 20 Jahre in der Zukunft.");

        // An empty host id leaves the licence valid on any server; otherwise it must be exactly 16
        // lower-case hex characters.
        hostId = (hostId ?? "").Trim().ToLowerInvariant();
        if (hostId.Length > 0 && !Regex.IsMatch(hostId, "^[0-9a-f]{16}$"))
            return (null, "Die Server-Kennung besteht aus 16 Hexadezimalzeichen (zu finden unter Einstellungen > Lizenz).");

        // Alle oder keine Funktion: vollständiges Business, sonst eine eigene Auswahl.
        var business = wanted.Count == 0 || wanted.Count == ServerFeatureCatalog.All.Count;

        // Id is "L-" plus 8 upper-case hex characters from 4 random bytes. Business stores an
        // empty feature list, which stands for all features.
        var p = new ServerLicensePayload
        {
            Id = "L-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)),
            Customer = customer,
            Edition = business ? "business" : "custom",
            Features = business ? new() : wanted,
            Issued = heute.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Expires = expires is { } exp ? exp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "",
            HostId = hostId,
        };
        return (p, null);
    }

    /// <summary>Passt ein privater Schlüssel zum im Programm festen öffentlichen Schlüssel?</summary>
    public static bool MatchesProduct(string privatePem)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(privatePem);
            // Compares the derived public key, in SubjectPublicKeyInfo Base64 form, with the
            // built-in constant.
            return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()) == ProductPublicKey;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            // Unreadable or malformed PEM counts as no match.
            return false;
        }
    }
}
