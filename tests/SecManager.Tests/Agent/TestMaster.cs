/*
 * Serves the agent's master API in tests: Kestrel on a loopback port the OS picks, over HTTPS with
 * a new self-signed P-256 certificate valid from five minutes ago for one hour. Fingerprint is the
 * upper-case hex SHA-256 of that certificate, the pin the agent is given. Each request, whatever
 * its path, is read as JSON, recorded, then answered by Answer, which a test may replace before
 * the agent calls. The constructor waits until the server has started, so Url is the bound
 * address.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace SecManager.Tests.Agent;

/// <summary>Loopback HTTPS server with a fresh self-signed certificate that records each request
/// (path, X-SEC-Device header, JSON body) and answers with <see cref="Answer"/>.</summary>
public sealed class TestMaster : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string Url { get; }
    public string Fingerprint { get; }
    public List<(string Path, string Device, JsonElement Body)> Requests { get; } = new();
    /// <summary>
    /// Default: a path ending in "enroll" gets 201 with dev-1 and s3cret, any other path 200 with a
    /// compliant verdict, master M1 and a 120-second interval.
    /// </summary>
    public Func<string, JsonElement, (int Status, object Json)> Answer { get; set; } = (path, _) => path.EndsWith("enroll")
        ? (201, new { deviceId = "dev-1", deviceSecret = "s3cret", vpnUsernameSuggested = "pc1" })
        : (200, new { status = "compliant", access = true, reason = "", failed = Array.Empty<string>(), masterName = "M1", nextCheckInSeconds = 120 });

    public TestMaster()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var made = new CertificateRequest("CN=test master", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddHours(1));
        var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        Fingerprint = Convert.ToHexString(cert.GetCertHash(HashAlgorithmName.SHA256));
        var b = WebApplication.CreateBuilder();
        b.Logging.ClearProviders();
        // Port 0 lets the OS pick a free port, so tests never clash; the real address is read back
        // from _app.Urls.
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(cert)));
        _app = b.Build();
        _app.Run(async ctx =>
        {
            // Every request must carry a JSON body.
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            var path = ctx.Request.Path.Value!;
            // Kestrel may serve requests at the same time, so the shared list is locked while a
            // request is added.
            lock (Requests) Requests.Add((path, ctx.Request.Headers["X-SEC-Device"].ToString(), doc.RootElement.Clone()));
            var (status, json) = Answer(path, doc.RootElement);
            ctx.Response.StatusCode = status;
            await ctx.Response.WriteAsJsonAsync(json);
        });
        // Waiting here keeps the constructor synchronous, so Url is filled in before any test uses
        // it.
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First();
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
