using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace SecManager.Core.Devices;

/// <summary>
/// Persisted state of one office PC's device agent.
/// </summary>
public sealed class DeviceAgentState
{
    public string Url { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string MasterName { get; set; } = "";
    public int IntervalSeconds { get; set; } = 300;
    /// <summary>Protected device secret.</summary>
    public string? SecretProtected { get; set; }

    // Last answer (device side, for display)
    public string Status { get; set; } = "";
    public string Reason { get; set; } = "";
    public List<string> Failed { get; set; } = new();
    public string LastError { get; set; } = "";
    public DateTime? LastCheckin { get; set; }
    public bool Access { get; set; }

    /// <summary>
    /// Enrolled needs both a device id and a stored secret. Either alone counts as not enrolled.
    /// </summary>
    public bool Enrolled => DeviceId.Length > 0 && !string.IsNullOrEmpty(SecretProtected);
}

/// <summary>HTTPS to the appliance with fingerprint pinning: the pin is the
/// SHA-256 of the certificate's DER encoding.</summary>
public sealed class PinnedDeviceTransport : IDeviceTransport
{
    /// <summary>
    /// Strips separators such as colons and spaces and uppercases the result to match
    /// Convert.ToHexString output.
    /// </summary>
    public static string Norm(string fp) => System.Text.RegularExpressions.Regex.Replace(fp ?? "", "[^0-9A-Fa-f]", "").ToUpperInvariant();

    private static HttpClient Client(string fp)
    {
        var h = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback =
                (_, cert, _, _) => cert != null && Norm(fp).Length == 64
                    && string.Equals(Convert.ToHexString(cert.GetCertHash(HashAlgorithmName.SHA256)),
                        Norm(fp), StringComparison.Ordinal)
        };
        // A new client is made per request and disposed with it. HttpClient disposes its handler
        // by default.
        return new HttpClient(h) { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<(int status, string body)> Post(string url, string header, string json, string fp)
    {
        using var c = Client(fp);
        using var r = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        // The device header is sent only when one is given.
        if (header.Length > 0)
        {
            r.Headers.Add("X-SEC-Device", header);
        }
        using var resp = await c.SendAsync(r).ConfigureAwait(false);
        return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
    }

    public async Task<(int status, string body)> Get(string url, string header, string fp)
    {
        using var c = Client(fp);
        using var r = new HttpRequestMessage(HttpMethod.Get, url);
        if (header.Length > 0)
        {
            r.Headers.Add("X-SEC-Device", header);
        }
        using var resp = await c.SendAsync(r).ConfigureAwait(false);
        return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
    }

    /// <summary>TOFU probe: read the certificate the server presents without
    /// trusting it, for the admin to compare against their out-of-band copy
    /// of the TLS fingerprint. Null when nothing is listening.</summary>
    public static async Task<string?> Probe(string baseUrl)
    {
        string? fp = null;
        try
        {
            using var h = new HttpClient(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
                {
                    fp = cert == null ? null : Convert.ToHexString(cert.GetCertHash(HashAlgorithmName.SHA256));
                    // Returning false aborts the handshake after the fingerprint is captured. The
                    // resulting exception is expected and swallowed, so fp carries the result.
                    return false;
                }
            })
            { Timeout = TimeSpan.FromSeconds(10) };
            using var resp = await h.GetAsync(baseUrl.TrimEnd('/') + "/").ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
        }
        return fp;
    }
}

/// <summary>The device-first bootstrap link the admin hands over once:
/// secdev://enroll?url=...&amp;fp=...&amp;code=... The fingerprint rides in the
/// link itself.</summary>
public sealed record EnrollLink(string Url, string Fingerprint, string Code)
{
    public static EnrollLink? Parse(string? text)
    {
        if (!Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out var u)
            || u.Scheme != "secdev" || u.Host != "enroll")
        {
            return null;
        }
        var q = System.Web.HttpUtility.ParseQueryString(u.Query);
        var url = q["url"] ?? "";
        var fp = q["fp"] ?? "";
        var code = q["code"] ?? "";
        // The target must be https, the pin must normalise to 64 hex digits and the code must be
        // non-empty. Otherwise the link is rejected rather than partly accepted.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || PinnedDeviceTransport.Norm(fp).Length != 64 || code.Length <= 0)
        {
            return null;
        }
        // The stored fingerprint is the normalised form, ready for the pin comparison.
        return new EnrollLink(url, PinnedDeviceTransport.Norm(fp), code);
    }
}
