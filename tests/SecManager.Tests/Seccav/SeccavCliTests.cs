/*
 * Runs the nemesis-seccav command line through Program.Main under ConsoleCapture, which returns
 * the exit code and the printed text. The database folders come from WriteDatabases, and update
 * tests use a loopback Mirror that records each request path and whether it sent
 * If-Modified-Since. SeccavDownloader is also tested directly: its Run hook plays the outside
 * update tools and its versions hook plays the remote version lookup. The tests expect 0 for
 * success, 1 for failures or findings, 2 when the remote is unreachable and 10 when the local
 * databases are out of date.
 */
using System.Security.Cryptography;
using SecManager.Core.Antivirus;
using SecManager.Seccav;

namespace SecManager.Tests.Seccav;

/// <summary>The signature CLI's commands, through Program.Main as a user starts them.</summary>
[Collection("Console")]
public sealed class SeccavCliTests : IDisposable
{
    /// <summary>
    /// The standard EICAR antivirus test string, assembled from two halves. EngineRulesTests also
    /// uses it as an archive member.
    /// </summary>
    internal static readonly string Eicar = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    /// <summary>
    /// Ordinary bytes that are detected only because their MD5 and length are listed in main.hdb.
    /// </summary>
    internal static readonly byte[] EvilBytes = "harmless bytes that a hash signature names\n"u8.ToArray();
    /// <summary>
    /// The pattern signature with target 0 and offset "*", so it matches anywhere in any file.
    /// </summary>
    internal const string MarkerHex = "deadbeefcafebabe11223344";

    private readonly TempDir _t = new();
    private string Db => _t["db"];

    public void Dispose() => _t.Dispose();

    /// <summary>main: a hash and a pattern signature; daily: the allow list for one more file.</summary>
    internal static void WriteDatabases(string dir, int dailyVersion = 27000, string allowed = "")
    {
        Directory.CreateDirectory(dir);
        var md5 = Convert.ToHexString(MD5.HashData(EvilBytes)).ToLowerInvariant();
        // main.cvd uses version 62 and holds one hash line (md5:size:name) and one pattern line
        // (name:target:offset:hex).
        File.WriteAllBytes(Path.Combine(dir, "main.cvd"), Cvd.Build(62, new Dictionary<string, string>
        {
            ["main.hdb"] = $"{md5}:{EvilBytes.Length}:Test.Hash.Evil\n",
            ["main.ndb"] = $"Test.Pattern.Marker:0:*:{MarkerHex}\n",
        }));
        // When no allowed path is given, daily.fp stays empty. Otherwise it lists the MD5 of that
        // file's bytes.
        var fp = allowed.Length == 0 ? "" : Convert.ToHexString(MD5.HashData(File.ReadAllBytes(allowed))).ToLowerInvariant() + ":1:allowed\n";
        File.WriteAllBytes(Path.Combine(dir, "daily.cvd"), Cvd.Build(dailyVersion, new Dictionary<string, string>
        {
            ["daily.hdb"] = "",
            ["daily.fp"] = fp,
        }));
    }

    /// <summary>
    /// Passes params straight to Main, as a user would type them.
    /// </summary>
    private static Task<(int Code, string Out)> Cli(params string[] args) => ConsoleCapture.Run(() => Program.Main(args));

    [Fact]
    public async Task Update_FromMirror_ThenNotModified()
    {
        var served = _t["mirror"];
        WriteDatabases(served);
        // An older daily.cld must give way to the newer daily.cvd that the mirror hands out.
        Directory.CreateDirectory(Db);
        // The installed daily.cld is version 26000, older than the 27000 the mirror serves, so the
        // update must replace it and delete the .cld.
        File.WriteAllBytes(Path.Combine(Db, "daily.cld"), Cvd.Build(26000, new Dictionary<string, string> { ["daily.hdb"] = "" }));
        using var mirror = new Mirror(served);

        var (code, text) = await Cli("update", "--backend", "mirror", "--mirror", mirror.Url, "--force", "--dir", Db);
        Assert.Equal(0, code);
        Assert.False(File.Exists(Path.Combine(Db, "daily.cld")));
        Assert.Equal(27000, CvdReader.ReadHeader(Path.Combine(Db, "daily.cvd")).Version);
        Assert.Contains("Hash", text);
        // The first run asks for each database once, main before daily.
        Assert.Equal(new[] { "/main.cvd", "/daily.cvd" }, mirror.Requests.Select(r => r.Path));

        mirror.Requests.Clear();
        (code, text) = await Cli("update", "--backend", "mirror", "--mirror", mirror.Url, "--force", "--dir", Db);
        Assert.Equal(0, code);
        // On the second run every request carries If-Modified-Since even with --force. The mirror
        // answers 304, which the CLI reports as unchanged.
        Assert.All(mirror.Requests, r => Assert.True(r.Ims));
        Assert.Contains("Unverändert", text);
    }

    [Fact]
    public async Task Update_ChecksumMismatch_KeepsOldFiles()
    {
        var served = _t["mirror"];
        WriteDatabases(served);
        var bad = File.ReadAllBytes(Path.Combine(served, "daily.cvd"));
        // Corrupting one byte of the served daily.cvd makes the download fail its checksum.
        bad[^5] ^= 0xFF;
        File.WriteAllBytes(Path.Combine(served, "daily.cvd"), bad);
        using var mirror = new Mirror(served);
        var (code, text) = await Cli("update", "--backend", "mirror", "--mirror", mirror.Url, "--force", "--dir", Db);
        Assert.Equal(1, code);
        Assert.Contains("Prüfsumme", text);
        // Nothing is installed after the checksum failure.
        Assert.False(File.Exists(Path.Combine(Db, "daily.cvd")));
    }

    [Fact]
    public async Task Update_ThroughFreshclamAndCvdupdate_AsTheDownloaderRunsThem()
    {
        var calls = new List<string>();
        string? dbdir = null;
        var dl = new SeccavDownloader(Db)
        {
            // Plays the outside tools: freshclam loads into --datadir, cvdupdate into the folder set before.
            Run = (exe, args, ct) =>
            {
                calls.Add(exe + " " + string.Join(' ', args));
                // "config set --dbdir X" only records X. Any other call writes databases into the
                // --datadir= value (after its 10 characters) or else into the recorded folder,
                // with daily version 27000 plus the number of calls so far.
                if (args is ["config", "set", "--dbdir", var d]) dbdir = d;
                else WriteDatabases(args.FirstOrDefault(a => a.StartsWith("--datadir="))?[10..] ?? dbdir!, dailyVersion: 27000 + calls.Count);
                return Task.FromResult((true, "ok"));
            }
        };
        var r = await dl.UpdateAsync("freshclam", force: true);
        Assert.True(r.Ok, r.Message);
        Assert.Equal(("freshclam", true), (r.Backend, r.Changed));
        // The single freshclam call writes daily 27001 and is passed a generated config file.
        Assert.Contains(calls, c => c.Contains("--config-file="));

        r = await dl.UpdateAsync("cvdupdate", force: true);
        Assert.True(r.Ok, r.Message);
        // cvdupdate needs two calls: the first sets the folder and writes nothing, the third call
        // overall writes 27003. Status then reads that version, so the files reach Db.
        Assert.Equal(new[] { "cvdupdate config set --dbdir " + dbdir, "cvdupdate update" }, calls.Skip(1));
        Assert.Equal(27003, dl.Status().Single(d => d.Name == "daily").Version);

        dl.Run = (_, _, _) => Task.FromResult((false, "freshclam: Can't connect"));
        r = await dl.UpdateAsync("freshclam", force: true);
        Assert.False(r.Ok);
        // A failing tool gives Ok false, and the tool's own output appears in the message.
        Assert.Contains("Can't connect", r.Message);
        Assert.Empty(dl.Candidates("nonsense"));
    }

    [Fact]
    public async Task Check_ReportsOutdated_Unreachable_AndCancellation()
    {
        WriteDatabases(Db);
        // The remote daily version is 27100 while the local one is 27000, so Check returns 10.
        // When they are equal it returns 0, and a null lookup returns 2.
        var remote = ClamVersions.Parse("0.103.11:62:27100:1765706400:1:90:49191:334");
        Assert.Equal(10, (await ConsoleCapture.Run(() => Program.Check(new SeccavDownloader(Db, versions: _ => Task.FromResult(remote)), default))).Code);
        var same = ClamVersions.Parse("0.103.11:62:27000:1765706400:1:90:49191:334");
        Assert.Equal(0, (await ConsoleCapture.Run(() => Program.Check(new SeccavDownloader(Db, versions: _ => Task.FromResult(same)), default))).Code);
        Assert.Equal(2, (await ConsoleCapture.Run(() => Program.Check(new SeccavDownloader(Db, versions: _ => Task.FromResult<ClamVersions?>(null)), default))).Code);

        // Ctrl+C during the lookup ends the command as cancelled (Main turns it into 130).
        using var cts = new CancellationTokenSource();
        // The lookup waits on the token forever, so only cancellation can end it.
        var waiting = new SeccavDownloader(Db, versions: async ct => { await Task.Delay(Timeout.Infinite, ct); return null; });
        var run = Program.Check(waiting, cts.Token);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    }

    [Fact]
    public async Task Status_ListsDatabasesAndCoverage()
    {
        WriteDatabases(Db);
        var (code, text) = await Cli("status", "--dir", Db);
        Assert.Equal(0, code);
        Assert.Contains("main.cvd", text);
        Assert.Contains("27000", text);
        // Coverage lists one ndb pattern line.
        Assert.Matches(@"ndb\s+1\b", text);
        // A folder with no databases gives exit code 1.
        Assert.Equal(1, (await Cli("status", "--dir", _t["empty"])).Code);
    }

    [Fact]
    public async Task Verify_FailsOnCorruptedFile()
    {
        WriteDatabases(Db);
        Assert.Equal(0, (await Cli("verify", "--dir", Db)).Code);
        var path = Path.Combine(Db, "main.cvd");
        var bytes = File.ReadAllBytes(path);
        // Byte 600 lies past the header, so only the checksum can catch it. Each file is then
        // reported with its own mark.
        bytes[600] ^= 0x55;
        File.WriteAllBytes(path, bytes);
        var (code, text) = await Cli("verify", "--dir", Db);
        Assert.Equal(1, code);
        Assert.Contains("✘ main.cvd", text);
        Assert.Contains("✔ daily.cvd", text);
    }

    [Fact]
    public async Task Extract_WritesOnlyTheAskedKinds()
    {
        WriteDatabases(Db);
        var output = _t["out"];
        // The value of --dir is not the output folder.
        var (code, _) = await Cli("extract", "--dir", Db, output, "--types", "pattern,allow");
        Assert.Equal(0, code);
        Assert.Equal(new[] { "daily.fp", "main.ndb" }, Directory.GetFiles(output).Select(Path.GetFileName).Order());
        Assert.False(File.Exists(Path.Combine(Db, "main.ndb")));
    }

    [Fact]
    public async Task Scan_FindsEicarHashAndPattern_HonoursAllowList()
    {
        var eicar = _t.Write("files/eicar.com", Eicar);
        var evil = _t.Write("files/evil.bin", EvilBytes);
        // Wraps the marker in other bytes so that the pattern must be found mid-file.
        var pattern = _t.Write("files/marker.bin", [0x01, 0x02, .. Convert.FromHexString(MarkerHex), 0x03]);
        // This file also contains the marker, but its MD5 is on the allow list, so it must not
        // appear in the output.
        var allowed = _t.Write("files/allowed.bin", [0x07, .. Convert.FromHexString(MarkerHex)]);
        var clean = _t.Write("files/clean.txt", "nothing to see");
        WriteDatabases(Db, allowed: allowed);

        var (code, text) = await Cli("scan", "--dir", Db, eicar, evil, pattern, allowed, clean);
        // Any finding makes the exit code 1, and a clean-only scan below gives 0.
        Assert.Equal(1, code);
        Assert.Contains("EICAR", text);
        Assert.Contains("Test.Hash.Evil", text);
        Assert.Contains("Test.Pattern.Marker", text);
        Assert.DoesNotContain(allowed, text);
        Assert.DoesNotContain(clean, text);
        Assert.Contains("5 ", text);

        Assert.Equal(0, (await Cli("scan", "--dir", Db, clean)).Code);
    }

    [Theory]
    [InlineData("90m", 90)]
    [InlineData("1.5h", 90)]
    [InlineData("2d", 2880)]
    [InlineData("1,5h", 240)]
    [InlineData("5x", 240)]
    [InlineData("-2h", 240)]
    [InlineData("h", 240)]
    public void Watch_ParseSpan(string text, double minutes) =>
        Assert.Equal(TimeSpan.FromMinutes(minutes), Program.ParseSpan(text));

    [Fact]
    public async Task Version_AndHelp()
    {
        // --version is honoured even after a command, printing the tool name and a three-part
        // version.
        var (code, text) = await Cli("update", "--version");
        Assert.Equal(0, code);
        Assert.Matches(@"^nemesis-seccav \d+\.\d+\.\d+", text);
        (code, text) = await Cli("--dir", "x");
        Assert.Equal(0, code);
        Assert.Contains("nemesis-seccav scan", text);
    }
}

/// <summary>A loopback mirror that serves a folder and answers If-Modified-Since with 304.</summary>
internal sealed class Mirror : IDisposable
{
    private readonly Loopback _server;
    public string Url => _server.Url.TrimEnd('/');
    public List<(string Path, bool Ims)> Requests { get; } = new();

    public Mirror(string dir) => _server = new Loopback(c =>
    {
        // Maps the request path onto a file in the served folder.
        var file = Path.Combine(dir, c.Request.Url!.AbsolutePath.TrimStart('/'));
        var ims = c.Request.Headers["If-Modified-Since"];
        // Locks the list while recording, since the handler runs on the server's side of the
        // connection.
        lock (Requests) Requests.Add((c.Request.Url.AbsolutePath, ims != null));
        var modified = File.GetLastWriteTimeUtc(file);
        if (!File.Exists(file)) c.Response.StatusCode = 404;
        else if (ims != null && DateTime.Parse(ims).ToUniversalTime() >= modified.AddSeconds(-1)) c.Response.StatusCode = 304;
        else
        {
            // Last-Modified uses the "R" format, and the client sends it back as If-Modified-Since
            // on the next run.
            c.Response.Headers["Last-Modified"] = modified.ToString("R");
            c.Response.OutputStream.Write(File.ReadAllBytes(file));
        }
    });

    public void Dispose() => _server.Dispose();
}
