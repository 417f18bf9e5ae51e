/*
 * Downloads the main and daily signature databases over HTTP into a local directory, one after the
 * other, using a single HttpClient. UpdateAsync collects one message per database and reports
 * failure if any download fails, without skipping the rest. UpdateOne requests only changed files
 * via If-Modified-Since, streams the body into a temporary .part file, checks it with CvdReader
 * before replacing the live file, and then reads the new file's header for the summary.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;

namespace SecManager.Core.Antivirus;

public sealed record UpdateResult(bool Ok, string Message);

/// <summary>Ladet die ClamAV-Datenbank (main.cvd/daily.cvd) frisch von database.clamav.net —
///  damit NEMESIS immer mit aktuellen Viren-Signaturen prüft. Eigene Update-Routine (statt
///  externem freshclam), gegen die ClamAV-Prüfsumme geprüft.</summary>
public sealed class SignatureUpdater
{
    public static readonly string[] Databases = { "main", "daily" };
    private readonly string _dbDir;
    private readonly string _baseUrl;

    public SignatureUpdater(string dbDir, string baseUrl)
    {
        _dbDir = dbDir;
        _baseUrl = baseUrl;
    }

    public string DbDir => _dbDir;

    /// <summary>Lädt beide Datenbanken (If-Modified-Since); schlägt eine fehl -> Ok: false.</summary>
    public async Task<UpdateResult> UpdateAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(_dbDir);
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        try
        {
            http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("NEMESIS-Shield", "0.1"));
            var messages = new List<string>();
            var ok = true;
            foreach (var db in Databases)
            {
                try {
                    messages.Add(await UpdateOne(http, db, progress, ct));
                } catch (Exception e) when (
                    (e is HttpRequestException or IOException or InvalidDataException or TaskCanceledException) && !ct.IsCancellationRequested)
                {
                    ok = false; messages.Add($"{db}: Fehler – {e.Message}");
                }
            }
            return new UpdateResult(ok, string.Join("\n", messages));
        }
        finally { http.Dispose(); }
    }

    private async Task<string> UpdateOne(HttpClient http, string db, IProgress<string>? progress, CancellationToken ct)
    {
        var target = Path.Combine(_dbDir, db + ".cvd");
        using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl.TrimEnd('/') + "/" + db + ".cvd");
        if (File.Exists(target))
            req.Headers.IfModifiedSince = new DateTimeOffset(File.GetLastWriteTimeUtc(target), TimeSpan.Zero);
        progress?.Report("Lade " + db + ".cvd …");
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.StatusCode == HttpStatusCode.NotModified)
        {
            // On 304 the file gets the current time as its write time, which the next request then
            // sends as If-Modified-Since.
            File.SetLastWriteTimeUtc(target, DateTime.UtcNow);
            return db + ": bereits aktuell.";
        }
        resp.EnsureSuccessStatusCode();
        // Writing to .part keeps the existing database intact until the checksum passes; a
        // rejected download is deleted and the InvalidDataException is reported by UpdateAsync.
        var tmp = target + ".part";
        await using (var fs = File.Create(tmp)) await resp.Content.CopyToAsync(fs, ct);
        if (!CvdReader.VerifyChecksum(tmp))
        {
            File.Delete(tmp);
            throw new InvalidDataException("Prüfsumme stimmt nicht – Download verworfen.");
        }
        File.Move(tmp, target, overwrite: true);
        // Taking the server's Last-Modified ties the next If-Modified-Since to the server's clock;
        // without that header the file keeps its local write time.
        if (resp.Content.Headers.LastModified is { } lm) File.SetLastWriteTimeUtc(target, lm.UtcDateTime);
        var h = CvdReader.ReadHeader(target);
        return $"{db}: Version {h.Version} ({h.BuildTime:dd.MM.yyyy}), {h.SigCount:N0} Signaturen.";
    }
}
