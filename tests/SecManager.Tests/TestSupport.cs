/*
 * Shared test helpers: a temp folder per test and an HTTP listener on a free loopback port that
 * passes each request to a callback. There is also console capture for tests in a non-parallel
 * collection, and a builder for ClamAV database files made of a text header carrying an MD5 of the
 * payload, followed by a gzipped ustar archive.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SecManager.Tests;

/// <summary>A fresh folder under the system temp folder, deleted with the test.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("sectest-").FullName;
    public string this[string name] => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Parent folders are created first, so names may contain subfolders such as
    /// data/siem-queue.jsonl.
    /// </summary>
    public string Write(string name, string text) { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this[name])!); File.WriteAllText(this[name], text); return this[name]; }
    public string Write(string name, byte[] data) { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this[name])!); File.WriteAllBytes(this[name], data); return this[name]; }
    /// <summary>
    /// Delete failures of these two kinds, such as a file still held open, are swallowed so cleanup
    /// does not fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}

/// <summary>An HTTP listener on 127.0.0.1 that hands each request to the test.</summary>
internal sealed class Loopback : IDisposable
{
    private readonly HttpListener _l = new();
    public string Url { get; }

    public Loopback(Action<HttpListenerContext> handle)
    {
        // A TcpListener on port 0 finds a free port number, which is released before HttpListener
        // takes it over through the prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _l.Prefixes.Add(Url);
        _l.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await _l.GetContextAsync(); } catch (Exception) { return; }
                // Requests are handled one at a time on this loop, and the response goes out with
                // whatever status the handler set when it is closed. If handle throws, the loop
                // ends.
                handle(c);
                c.Response.Close();
            }
        });
    }

    /// <summary>
    /// Closing makes GetContextAsync throw, which returns from the loop.
    /// </summary>
    public void Dispose() => _l.Close();
}

/// <summary>Tests that redirect the console run one at a time.</summary>
[CollectionDefinition("Console", DisableParallelization = true)]
public sealed class ConsoleCollection { }

public static class ConsoleCapture
{
    /// <summary>Runs the action with standard output captured; returns its result and the text.</summary>
    public static async Task<(int Code, string Out)> Run(Func<Task<int>> action)
    {
        var old = Console.Out;
        var sw = new StringWriter();
        // Console.Out is process-wide, which is why tests that use this belong to the Console
        // collection.
        Console.SetOut(sw);
        // The text is read only after the action completes, and the old writer is restored even if
        // the action throws.
        try { return (await action(), sw.ToString()); }
        finally { Console.SetOut(old); }
    }
}

/// <summary>Builds ClamAV databases (.cvd/.cld) of the form the code reads: a 512-byte header,
/// then a gzipped ustar tar.</summary>
public static class Cvd
{
    public static byte[] Build(int version, IDictionary<string, string> members, int? sigs = null)
    {
        var tar = new MemoryStream();
        foreach (var (name, text) in members)
        {
            var body = Encoding.UTF8.GetBytes(text);
            var h = new byte[512];
            // ustar header fields sit at fixed offsets: name at 0, mode at 100, size at 124, mtime
            // at 136, type flag at 156 ('0' for a regular file), and magic and version at 257.
            Encoding.ASCII.GetBytes(name).CopyTo(h, 0);
            Encoding.ASCII.GetBytes("0000644\0").CopyTo(h, 100);
            // Size is written as 11 octal digits plus a NUL; for example, a 10-byte body gives
            // 00000000012.
            Encoding.ASCII.GetBytes(Convert.ToString(body.Length, 8).PadLeft(11, '0') + "\0").CopyTo(h, 124);
            Encoding.ASCII.GetBytes("00000000000\0").CopyTo(h, 136);
            h[156] = (byte)'0';
            // In C#, \0 is a single NUL followed by the literal 00, giving the magic "ustar" plus
            // NUL and the version 00.
            Encoding.ASCII.GetBytes("ustar\000").CopyTo(h, 257);
            // The checksum is the sum of all bytes with its own eight bytes counted as spaces,
            // written as six octal digits, a NUL and a space.
            for (int i = 148; i < 156; i++) h[i] = (byte)' ';
            Encoding.ASCII.GetBytes(Convert.ToString(h.Sum(b => b), 8).PadLeft(6, '0') + "\0 ").CopyTo(h, 148);
            tar.Write(h);
            tar.Write(body);
            // Pads the body to a 512-byte boundary: 700 bytes gets 324 zeros, and exactly 512 gets
            // none.
            tar.Write(new byte[(512 - body.Length % 512) % 512]);
        }
        // Two zero blocks mark the end of the archive.
        tar.Write(new byte[1024]);
        var gz = new MemoryStream();
        // leaveOpen keeps gz usable after disposing z, which writes the gzip trailer.
        using (var z = new System.IO.Compression.GZipStream(gz, System.IO.Compression.CompressionLevel.Optimal, true))
            z.Write(tar.ToArray());
        var payload = gz.ToArray();
        // The header's MD5 covers only the gzipped payload, in lower-case hex.
        var md5 = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(payload)).ToLowerInvariant();
        // The signature count defaults to the number of members.
        var header = $"ClamAV-VDB:14 Dec 2026 10-00 +0000:{version}:{sigs ?? members.Count}:90:{md5}:sig:tests:1765706400";
        // The header is padded with spaces to 512 bytes before the payload is appended.
        return Encoding.ASCII.GetBytes(header.PadRight(512)).Concat(payload).ToArray();
    }
}
