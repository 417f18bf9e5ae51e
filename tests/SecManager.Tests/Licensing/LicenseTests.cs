/*
 * Tests the licence layer with a P-256 key pair made for each test instance. Tokens are issued,
 * signed with the private PEM and checked against the matching public key, which LicenseService
 * and NemesisLicenseToken.Verify take in place of their built-in key. The tests cover activation
 * and removal together with the stored file and the change events, the expiry grace period,
 * culture-independent dates, host binding, tampering, seats and the issuer's refusals. They also
 * cover the separate server licence, the checks on the code format and the pricing texts.
 */
using System.Globalization;
using System.Security.Cryptography;
using SecManager.Core.Licensing;

namespace SecManager.Tests.Licensing;

/// <summary>Licences, issued and verified with the test's own key pair: the built-in public key
/// stays as it is, so the tests begin behind the check through the seams the code offers.</summary>
[Collection("Console")]   // LicenseService reads TALVITIX_LICENSE, which the suite tests set
public sealed class LicenseTests : IDisposable
{
    /// <summary>
    /// A device id of 16 hex digits; the host checks below accept it in either case.
    /// </summary>
    private const string Host = "0123456789abcdef";
    private readonly TempDir _t = new();
    private readonly string _pem, _pub;

    /// <summary>
    /// Signing uses the PKCS#8 PEM of the private key, and verification uses the Base64
    /// SubjectPublicKeyInfo of the public key.
    /// </summary>
    public LicenseTests()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        _pem = ec.ExportPkcs8PrivateKeyPem();
        _pub = Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo());
    }

    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Issues a token for seat counts 5, 2, 1 and 0 with an optional expiry and host list.
    /// NemesisLicenseIssuer reports success as an empty error string, not null, and only then is
    /// the payload signed.
    /// </summary>
    private string Token(Tier tier, DateTime? expires = null, params string[] hosts)
    {
        var (p, err) = NemesisLicenseIssuer.Create("Muster GmbH", tier, 5, 2, 1, 0, expires, hosts);
        Assert.Equal("", err);
        return NemesisLicenseToken.Sign(p!, _pem);
    }

    [Fact]
    public void Service_ActivatesRemovesAndGivesTheEdition()
    {
        var path = _t["lic/license.txt"];
        // The device-id delegate replaces the machine's own id, so a token bound to Host matches
        // this service.
        var svc = new LicenseService(path, _pub, () => Host);
        // Counts Changed events: the two successful activations and the removal raise it, and the
        // failed activation is expected not to, which gives three at the end.
        var changed = 0;
        svc.Changed += () => changed++;
        Assert.Equal((Edition.Free, false), (svc.Edition, svc.IsPro));

        // A malformed token is refused and no file is written at the licence path.
        Assert.False(svc.Activate("NEM2.kaputt").Ok);
        Assert.False(File.Exists(path));

        // The token is valid for 30 days and bound to Host. The next activation breaks it after 20
        // characters with a newline and indent, and the saved file must then equal the unbroken
        // token, so Activate strips that whitespace before saving.
        var tok = Token(Tier.Pro, DateTime.Today.AddDays(30), Host);
        // pasted over several lines
        Assert.Equal(new Activation(true, ""), svc.Activate(tok[..20] + "\n  " + tok[20..]));
        Assert.Equal((Edition.Pro, true, false, "Muster GmbH"), (svc.Edition, svc.IsPro, svc.IsBusiness, svc.Customer));
        Assert.Equal(tok, File.ReadAllText(path));
        // A second service on the same path reads the saved file, so the activation outlasts the
        // instance.
        Assert.Equal(Edition.Pro, new LicenseService(path, _pub, () => Host).Edition);

        // A Business token without expiry or hosts replaces the Pro one on the same service.
        Assert.True(svc.Activate(Token(Tier.Business)).Ok);
        Assert.Equal(Edition.Business, svc.Edition);

        // Remove clears the token and deletes the file, leaving Free.
        svc.Remove();
        Assert.Equal((Edition.Free, null), (svc.Edition, svc.Token));
        Assert.False(File.Exists(path));
        Assert.Equal(3, changed);
    }

    [Fact]
    public void Service_WithTheBuiltInKey_RefusesTokensOfOtherKeys()
    {
        var path = _t["license.txt"];
        // Without a key argument the service uses its built-in public key. That key fails on the
        // test's signatures both at activation and when a token file is already present at load.
        var svc = new LicenseService(path, deviceId: () => Host);
        Assert.Equal(new Activation(false, "Ungültige Lizenz-Signatur."), svc.Activate(Token(Tier.Business)));
        File.WriteAllText(path, Token(Tier.Business));
        Assert.Equal(Edition.Free, new LicenseService(path, deviceId: () => Host).Edition);
    }

    [Theory]
    [InlineData(6, true)]
    [InlineData(8, false)]
    public void Token_ExpiryHasSevenGraceDays(int daysAfter, bool valid)
    {
        // The expiry is tomorrow: six days past it the token still verifies, eight days past it
        // the token fails with the seven-day grace error.
        var exp = DateTime.Today.AddDays(1);
        var st = NemesisLicenseToken.Verify(Token(Tier.Pro, exp), _pub, now: exp.AddDays(daysAfter));
        Assert.Equal(valid, st.Valid);
        if (!valid) Assert.Equal("Lizenz abgelaufen (7 Tage Nachfrist überschritten).", st.Error);
    }

    [Fact]
    public void Token_DatesAreWrittenAndReadGregorianUnderAnyCulture()
    {
        // Thai culture formats dates with the Buddhist calendar, so a culture-dependent format
        // would shift the year; Expires must still read as Gregorian yyyy-MM-dd and verify both
        // ways. The finally block restores the culture for the rest of the collection.
        var old = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            var exp = DateTime.Today.AddDays(30);
            var tok = Token(Tier.Pro, exp);
            Assert.Equal(exp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), NemesisLicenseToken.Peek(tok)!.Expires);
            Assert.True(NemesisLicenseToken.Verify(tok, _pub).Valid);
            Assert.False(NemesisLicenseToken.Verify(tok, _pub, now: exp.AddDays(8)).Valid);
        }
        finally { CultureInfo.CurrentCulture = old; }
    }

    [Fact]
    public void Token_HostBinding()
    {
        // The token is bound to two hosts. The second host, given in upper case, passes, a third
        // host fails with the binding error, and a token with no host list passes on any host.
        var tok = Token(Tier.Pro, null, Host, "fedcba9876543210");
        Assert.True(NemesisLicenseToken.Verify(tok, _pub, myHostId: "FEDCBA9876543210").Valid);
        Assert.Equal("Lizenz ist an einen anderen Server gebunden.",
            NemesisLicenseToken.Verify(tok, _pub, myHostId: "1111111111111111").Error);
        Assert.True(NemesisLicenseToken.Verify(Token(Tier.Pro), _pub, myHostId: "1111111111111111").Valid);
        // A service whose device id is not in the host list refuses the bound token and stays
        // Free.
        var svc = new LicenseService(_t["l.txt"], _pub, () => "1111111111111111");
        Assert.Equal((false, Edition.Free), (svc.Activate(tok).Ok, svc.Edition));
    }

    [Fact]
    public void Token_TamperedOrForeignSignatureIsRefused()
    {
        // The payload is changed to business and re-signed only to obtain its encoded middle part,
        // which is then joined to the original token's signature; Verify must report the signature
        // mismatch.
        var tok = Token(Tier.Pro);
        var p = NemesisLicenseToken.Peek(tok)!;
        p.Tier = "business";
        var forged = NemesisLicenseToken.Sign(p, _pem).Split('.')[1];
        var tampered = "NEM2." + forged + "." + tok.Split('.')[2];
        Assert.Equal("Ungültige Lizenz-Signatur.", NemesisLicenseToken.Verify(tampered, _pub).Error);

        // A key pair that did not sign the token fails verification, while a fourth dot-separated
        // part is reported as a malformed token rather than as a bad signature.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.False(NemesisLicenseToken.Verify(tok, Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())).Valid);
        Assert.Equal("Kein gültiges Lizenz-Token.", NemesisLicenseToken.Verify(tok + ".x", _pub).Error);
    }

    [Fact]
    public void Token_SeatsAreThoseIssued_BusinessOnly()
    {
        // The seat counts 5, 2, 1 and 0 from the Token helper come back only for Business; a Pro
        // token reports Seats.None.
        var business = NemesisLicenseToken.Verify(Token(Tier.Business), _pub);
        Assert.Equal((Tier.Business, new Seats(5, 2, 1, 0)), (business.Tier, business.Seats));
        var pro = NemesisLicenseToken.Verify(Token(Tier.Pro), _pub);
        Assert.Equal((Tier.Pro, Seats.None), (pro.Tier, pro.Seats));
    }

    /// <summary>
    /// The rows are: Free is never issued, an expiry of yesterday, Business with zero seats, a host
    /// id containing the non-hex g, and three hosts for Pro. A days value of 0 means no expiry, and
    /// each row must give a null payload along with the error.
    /// </summary>
    [Theory]
    [InlineData(Tier.Free, 1, null, 0, "Für Free wird keine Lizenz ausgestellt.")]
    [InlineData(Tier.Pro, 0, null, -1, "Das Ablaufdatum liegt in der Vergangenheit.")]
    [InlineData(Tier.Business, 0, null, 0, "Bitte mindestens einen Platz vergeben.")]
    [InlineData(Tier.Pro, 1, "0123456789abcdeg", 0, "Eine Geräte-Kennung ist ungültig (16 Hexzeichen, siehe Lizenzseite des Programms).")]
    [InlineData(Tier.Pro, 1, "0000000000000001,0000000000000002,0000000000000003", 0, "Pro gilt für höchstens zwei Geräte (ein PC und ein Mobilgerät).")]
    public void Issuer_RefusesWhatItMustNotIssue(Tier tier, int clients, string? hosts, int days, string error)
    {
        // clients is the first seat count and the other three are zero; hosts arrive
        // comma-separated.
        var (p, err) = NemesisLicenseIssuer.Create("Kunde", tier, clients, 0, 0, 0,
            days == 0 ? null : DateTime.Today.AddDays(days), hosts?.Split(','));
        Assert.Equal((null, error), (p, err));
    }

    [Fact]
    public void ServerLicence_IssuedAndVerifiedWithAHandedInPair()
    {
        // Server licences have their own token type and issuer, and here use a key pair made on
        // the spot.
        var (pem, pub) = ServerLicenseToken.NewKeyPair();
        var today = new DateTime(2026, 6, 1);
        // The name is padded, siem repeats and the host id is upper case. The payload is expected
        // with edition custom, yyyy-MM-dd dates, a lower-case host id and the features
        // deduplicated in first-seen order.
        var (p, err) = ServerLicenseIssuer.Create(" Muster GmbH ", ["siem", "backup", "siem"], today.AddYears(1), "ABCDEF0123456789", today);
        Assert.Null(err);
        Assert.Equal(("custom", "2026-06-01", "2027-06-01", "abcdef0123456789"), (p!.Edition, p.Issued, p.Expires, p.HostId));
        var tok = ServerLicenseToken.Sign(p, pem);

        // Verification on the expiry day passes and one day later fails with a message giving the
        // date as dd.MM.yyyy, so the expiry day itself is still valid.
        var ok = ServerLicenseToken.Verify(tok, pub, today.AddYears(1), "ABCDEF0123456789");
        Assert.True(ok.Ok);
        Assert.Equal(["siem", "backup"], ok.Payload!.Features);
        Assert.Equal("Die Lizenz gehört zu einem anderen Server.", ServerLicenseToken.Verify(tok, pub, today, "0000000000000000").Error);
        Assert.Equal("Die Lizenz ist am 01.06.2027 abgelaufen.", ServerLicenseToken.Verify(tok, pub, today.AddYears(1).AddDays(1), p.HostId).Error);
        // A fresh key pair's public key makes the message start with the signature error.
        Assert.StartsWith("Die Signatur stimmt nicht.", ServerLicenseToken.Verify(tok, ServerLicenseToken.NewKeyPair().PublicB64, today, p.HostId).Error);
        Assert.False(ServerLicenseIssuer.MatchesProduct(pem));

        // Choosing every catalogue feature gives edition business with an empty feature list, and
        // an empty host id is accepted; an unknown feature id is refused.
        var all = ServerLicenseIssuer.Create("K", ServerFeatureCatalog.All.Select(f => f.Id), null, "", today).Payload!;
        Assert.Equal(("business", 0), (all.Edition, all.Features.Count));
        Assert.Equal("Unbekannte Funktion in der Auswahl.", ServerLicenseIssuer.Create("K", ["gibtsnicht"], null, "", today).Error);
        // HostId gives the same result for "abc" with and without surrounding spaces and newline.
        Assert.Equal(ServerLicenseToken.HostId(" abc \n"), ServerLicenseToken.HostId("abc"));
    }

    /// <summary>
    /// Wrong shapes (a letter in the last group, no dashes, two groups merged), all zeros and two
    /// codes of the right shape are each expected to give not valid and Free.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("1234-5678-9012-04A")]
    [InlineData("1234567890120")]
    [InlineData("0000-0000-0000-000")]
    [InlineData("1234-5678-9012-047")]
    [InlineData("1234-5678-9012-549")]
    [InlineData("12345678-9012-047")]
    public void Code_RefusesWhatIsNoLicenceCode(string? code)
        => Assert.Equal(new LicenseCheck(false, Edition.Free), LicenseCode.Validate(code));

    [Fact]
    public void Code_NormalizesAndMasks()
    {
        // Inner spaces become dashes and outer spaces are trimmed; a short code that is already
        // dashed passes through unchanged.
        Assert.Equal("1234-5678-9012-047", LicenseCode.Normalize(" 1234 5678 9012 047 "));
        Assert.Equal("12-34", LicenseCode.Normalize(" 12-34 "));
        // Mask keeps the first group of four and stars the rest while keeping the dashes; a
        // two-character code becomes four stars.
        Assert.Equal("1234-****-****-***", LicenseCode.Mask("1234-5678-9012-047"));
        Assert.Equal("****", LicenseCode.Mask("12"));
    }

    [Fact]
    public void PricingAndCatalog_GiveTheirTexts()
    {
        // "en" gives the English text, and the parameterless call gives the German one with
        // monthly prices per server and per gate.
        Assert.StartsWith("Free: €0", Pricing.Text("en"));
        Assert.Contains("Pro/Mobile: €29 per year", Pricing.Text("en"));
        Assert.Contains("7 € je Server, 14 € je Gate und Monat", Pricing.Text());
        // The catalogue holds 15 distinct ids, and Known compares them case-sensitively.
        Assert.Equal(15, ServerFeatureCatalog.All.Select(f => f.Id).Distinct().Count());
        Assert.True(ServerFeatureCatalog.Known("vpn"));
        Assert.False(ServerFeatureCatalog.Known("VPN"));
    }
}
