using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SecManager.Core.Licensing;

/// <summary>The v2 license body.</summary>
public sealed class NemesisLicensePayload
{
    public int V { get; set; } = 2;
    public string Id { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Tier { get; set; } = "pro";
    public int Clients { get; set; }
    public int Mobiles { get; set; }
    public int Servers { get; set; }
    public int Gates { get; set; }
    public List<string> HostIds { get; set; } = new();
    public string Issued { get; set; } = "";
    public string Expires { get; set; } = "";
}

/// <summary>The verified state of this machine's Nemesis license.</summary>
public sealed record NemesisLicenseState(
    bool Valid,
    Tier Tier,
    Seats Seats,
    string Customer,
    string Id,
    string Expires,
    string Error)
{
    public static NemesisLicenseState Free(string error = "")
        => new(false, Tier.Free, Seats.None, "", "", "", error);

    /// <summary>A valid license of Pro level or above.</summary>
    public bool IsPro => Valid && Tier >= Tier.Pro;

    /// <summary>A valid Business license.</summary>
    public bool IsBusiness => Valid && Tier == Tier.Business;
}

/// <summary>
/// Nemesis license tokens: «NEM2.» followed by the base64url payload and its
/// ECDSA/SHA-256 signature, separated by a dot.
/// </summary>
public static class NemesisLicenseToken
{
    public const string Prefix = "NEM2.";

    /// <summary>
    /// Camel case gives keys such as "v" and "hostIds". Sign, Peek and Verify share this setting,
    /// so changing it breaks every issued token.
    /// </summary>
    private static readonly JsonSerializerOptions J = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// base64url: '+' becomes '-', '/' becomes '_', and the '=' padding is dropped.
    /// </summary>
    private static string B64(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding: a length of 6 gets two '=' to make 8, and a multiple of 4 gets
        // none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>Sign a finished payload.</summary>
    public static string Sign(NemesisLicensePayload p, string privatePem)
    {
        using var ec = ECDsa.Create();
        ec.ImportFromPem(privatePem);
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(p, J));
        // The signature covers the exact UTF-8 bytes that are embedded, so Verify checks those
        // bytes, never a re-serialised payload.
        var sig = ec.SignData(body, HashAlgorithmName.SHA256);
        return Prefix + B64(body) + "." + B64(sig);
    }

    /// <summary>The payload as written, without checking the signature; null when it can't be read.</summary>
    public static NemesisLicensePayload? Peek(string? token)
    {
        try
        {
            var t = new string((token ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (!t.StartsWith(Prefix)) return null;
            // Only the part before the first dot is decoded; the signature is neither read nor
            // checked.
            return JsonSerializer.Deserialize<NemesisLicensePayload>(UnB64(t[Prefix.Length..].Split('.')[0]), J);
        }
        catch (Exception e) when (e is FormatException or JsonException) { return null; }
    }

    /// <summary>Signature, host binding, expiry. Pass the build's public key.</summary>
    public static NemesisLicenseState Verify(string? token, string publicKeyPem,
        DateTime? now = null, string? myHostId = null)
    {
        // Whitespace anywhere is dropped, so a token wrapped over lines still verifies.
        var t = new string((token ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (!t.StartsWith(Prefix)) return NemesisLicenseState.Free("Kein gültiges Lizenz-Token.");
        string[] parts;
        try { parts = t[Prefix.Length..].Split('.'); }
        catch { return NemesisLicenseState.Free("Kein gültiges Lizenz-Token."); }
        // Exactly payload and signature: one dot too many or too few fails here.
        if (parts.Length != 2) return NemesisLicenseState.Free("Kein gültiges Lizenz-Token.");
        using var ec = ECDsa.Create();
        try
        {
            if ((publicKeyPem ?? "").Contains("-----BEGIN", StringComparison.Ordinal)) ec.ImportFromPem(publicKeyPem);
            else ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyPem ?? ""), out _);
        }
        catch (Exception e) when (e is ArgumentException or FormatException or CryptographicException)
        { return NemesisLicenseState.Free("Ungültige Lizenz-Signatur."); }
        byte[] body;
        // The signature is checked on the raw payload bytes before any JSON is parsed.
        try { if (!ec.VerifyData(UnB64(parts[0]), UnB64(parts[1]), HashAlgorithmName.SHA256))
                return NemesisLicenseState.Free("Ungültige Lizenz-Signatur."); body = UnB64(parts[0]); }
        catch { return NemesisLicenseState.Free("Kein gültiges Lizenz-Token."); }
        NemesisLicensePayload? p;
        try { p = JsonSerializer.Deserialize<NemesisLicensePayload>(body, J); }
        catch { return NemesisLicenseState.Free(); }
        if (p is null || p.V != 2) return NemesisLicenseState.Free("Lizenz nicht erkannt.");
        // Binding applies only when the token lists hosts and a host id is passed; an empty list
        // fits every machine. Comparison ignores case.
        if (p.HostIds is { Count: > 0 } && !string.IsNullOrEmpty(myHostId)
            && !p.HostIds.Any(h => string.Equals(h, myHostId, StringComparison.OrdinalIgnoreCase)))
            return NemesisLicenseState.Free("Lizenz ist an einen anderen Server gebunden.");
        DateTime? exp = null;
        if (!string.IsNullOrWhiteSpace(p.Expires))
        {
            // Parsed with the invariant culture, as issued, and turned to UTC. A date that doesn't
            // parse rejects the token rather than being ignored.
            if (!DateTime.TryParse(p.Expires, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var d))
                return NemesisLicenseState.Free("Ungültiges Ablaufdatum.");
            exp = d;
        }
        // Expiry is soft until a week after the date: a clock that ran ahead, or a network that
        // was off for a while, must not take a license down, and renewal is the place to say so.
        if (exp is not null && (now ?? DateTime.UtcNow).ToUniversalTime() > exp.Value.AddDays(7))
            return NemesisLicenseState.Free("Lizenz abgelaufen (7 Tage Nachfrist überschritten).");
        // An unknown tier name becomes Free and is rejected just below, so a valid state never
        // carries Tier.Free.
        var tier = p.Tier switch
        {
            "standalone" => Tier.Standalone,
            "ultimo"     => Tier.Standalone,   // legacy
            "pro" or "pro_extern" => Tier.Pro,
            "business" or "business_extern" => Tier.Business,
            _            => Tier.Free,
        };
        if (tier == Tier.Free)
            return NemesisLicenseState.Free($"Unbekanntes Tier «{p.Tier}».");
        // Seat counts are taken as issued, and zero means none of that kind.
        return new NemesisLicenseState(true, tier,
            new Seats(p.Clients, p.Mobiles, p.Servers, p.Gates),
            p.Customer ?? "", p.Id ?? "", p.Expires ?? "", "");
    }
}

/// <summary>
/// Binding is to the machine's own id: MachineGuid on Windows, /etc/machine-id elsewhere,
/// and the machine name when neither can be read.
/// </summary>
public static class DeviceId
{
    public static string Current()
    {
        var raw = "";
        try
        {
            if (OperatingSystem.IsWindows())
                raw = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "")?.ToString() ?? "";
            else if (File.Exists("/etc/machine-id"))
                raw = File.ReadAllText("/etc/machine-id");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        // The machine name is the last resort, so renaming such a machine changes its id and
        // breaks a binding to it.
        if (string.IsNullOrWhiteSpace(raw)) raw = Environment.MachineName;
        // Host ids in tokens are compared with this form, so both sides must go through HostId.
        return ServerLicenseToken.HostId(raw);
    }
}
