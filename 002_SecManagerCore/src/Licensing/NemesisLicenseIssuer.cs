/*
 * Validates the issuer's inputs for a NEMESIS license and builds its unsigned payload. It returns
 * either the payload with an empty error, or null with a German reason. Business licenses carry
 * seat counts, and any other non-Free tier carries up to two device ids. Dates are written as
 * yyyy-MM-dd in the invariant culture.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SecManager.Core.Licensing;

/// <summary>Stellt NEMESIS-Lizenzen aus (Anbieterseite, NEMESIS Erzeuger).</summary>
public static class NemesisLicenseIssuer
{
    /// <summary>
    /// \z rejects a trailing newline, which $ would still accept.
    /// </summary>
    static readonly Regex HostRx = new("^[0-9a-fA-F]{16}\\z", RegexOptions.Compiled);

    /// <summary>Erzeugt den Inhalt einer Lizenz; bei ungültigen Eingaben geht der Grund im Fehler zurück.</summary>
    public static (NemesisLicensePayload? Payload, string Fehler) Create(
        string customer, Tier tier, int clients, int mobiles, int servers, int gates,
        DateTime? expires, IEnumerable<string>? hostIds = null)
    {
        customer = (customer ?? "").Trim();
        if (customer.Length is 0 or > 100) return (null, "Bitte einen Kunden angeben (höchstens 100 Zeichen).");
        if (tier == Tier.Free) return (null, "Für Free wird keine Lizenz ausgestellt.");
        // Only dates are compared, so an expiry of today is still accepted.
        if (expires is { } ab && ab.Date < DateTime.Today)
            return (null, "Das Ablaufdatum liegt in der Vergangenheit.");

        // The Id is "L-" plus 8 uppercase hex characters from 4 random bytes. Expires stays empty
        // when no date is given.
        var p = new NemesisLicensePayload
        {
            Id = "L-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)),
            Customer = customer,
            Tier = tier == Tier.Business ? "business" : "pro",
            Issued = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            Expires = expires?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "",
        };
        if (tier == Tier.Business)
        {
            // Negative counts are rejected, and so is a license with no seats at all, such as 0,
            // 0, 0, 0.
            if (clients < 0 || mobiles < 0 || servers < 0 || gates < 0
                || clients + mobiles + servers + gates == 0)
                return (null, "Bitte mindestens einen Platz vergeben.");
            if (clients > 100000 || mobiles > 100000 || servers > 10000 || gates > 10000)
                return (null, "Unplausibel viele Plätze.");
            p.Clients = clients; p.Mobiles = mobiles; p.Servers = servers; p.Gates = gates;
        }
        else
        {
            // Ids are normalized before they are checked, so "ABCDEF0123456789" and "
            // abcdef0123456789" count as one device.
            var ids = (hostIds ?? [])
                .Select(x => (x ?? "").Trim().ToLowerInvariant())
                .Where(x => x.Length > 0).Distinct().ToList();
            if (ids.Any(x => !HostRx.IsMatch(x)))
                return (null, "Eine Geräte-Kennung ist ungültig (16 Hexzeichen, siehe Lizenzseite des Programms).");
            if (ids.Count > 2)
                return (null, "Pro gilt für höchstens zwei Geräte (ein PC und ein Mobilgerät).");
            p.HostIds = ids;
        }
        return (p, "");
    }
}
