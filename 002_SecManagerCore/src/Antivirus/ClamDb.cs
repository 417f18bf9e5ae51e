/*
 * Reads ClamAV database files, which are a 512-byte ASCII header followed by a gzip-compressed tar
 * archive, and updates them and their version numbers. Every CvdReader method opens the file
 * itself and seeks past the header, so calls need no particular order. The tar entries are
 * decompressed as a stream, one at a time, rather than the whole archive at once. CvdUpdateRunner
 * finds python.exe on PATH and runs the cvdupdate module twice: first to store the target
 * directory, then to update. ClamVersions parses a colon-separated version string into numbers per
 * database.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace SecManager.Core.Antivirus;

/// <summary>
/// CVD-Kopf: 512 Byte ASCII, immer am Dateianfang —
/// "ClamAV-VDB:build-tt:version:sigs:f-level:md5:dsig:builder:stime".
/// </summary>
public sealed record CvdHeader(
    string Name, DateTime BuildTime, int Version, int SigCount, string Md5);

public static class CvdReader
{
    public static CvdHeader ReadHeader(string path)
    {
        using var f = File.OpenRead(path);

        var buf = new byte[512];
        // A file shorter than 512 bytes fails here, and a single Read call must fill the whole
        // header.
        if (f.Read(buf, 0, 512) != 512)
            throw new InvalidDataException("CVD-Kopf unvollständig.");

        // Trailing NUL and space padding is removed before splitting, so fields are taken by
        // position: 1 is build time, 2 is version, 3 is signature count and 5 is the MD5; field 4
        // is not used.
        var p = Encoding.ASCII.GetString(buf).TrimEnd('\0', ' ')
            .Split(':');
        if (p.Length < 6 || p[0] != "ClamAV-VDB")
            throw new InvalidDataException("Keine ClamAV-Datenbank.");

        var inv = CultureInfo.InvariantCulture;
        // The time uses hyphens between hours and minutes because the colon separates the fields.
        // If it can't be parsed, the file's last write time is used instead.
        if (!DateTime.TryParseExact(p[1].Trim(), ["dd MMM yyyy HH-mm zzz",
                "d MMM yyyy HH-mm zzz"], inv, DateTimeStyles.None, out var bt))
            bt = File.GetLastWriteTime(path);

        // The name comes from the file name, so "daily.cvd" gives "daily"; a non-numeric version
        // or count makes int.Parse throw.
        return new CvdHeader(Path.GetFileNameWithoutExtension(path),
            bt, int.Parse(p[2]), int.Parse(p[3]), p[5]);
    }

    /// <summary>MD5 des gzip-tar-Körpers gegen den Kopf-Wert prüfen.</summary>
    public static bool VerifyChecksum(string path)
    {
        // ReadHeader opens and closes its own stream before this second one is opened.
        var h = ReadHeader(path);
        using var f = File.OpenRead(path);
        // The hash covers every byte after the header up to the end of the file.
        // Convert.ToHexString gives uppercase hex, which is why the compare ignores case.
        f.Position = 512;
        var md5 = Convert.ToHexString(MD5.HashData(f));
        return md5.Equals(h.Md5, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Alle Zeilen der Dateien, deren Name auf eine der Endungen passt —
    /// gleichzeitig decoded und gelesen, keine Zwischenablage der gesamten
    /// Datenbank im Speicher.
    /// </summary>
    public static IEnumerable<(string File, string Line)> ReadLines(string path,
        ISet<string> extensions)
    {
        using var f = File.OpenRead(path);
        f.Position = 512;

        // The method is an iterator, so the file stays open until enumeration ends or the
        // enumerator is disposed.
        using var gz = new GZipStream(f, CompressionMode.Decompress);
        var hdr = new byte[512];
        byte[]? body = null;

        // Each tar entry starts with a 512-byte header. The zero block at the end of the archive
        // has a first byte of 0, and a short read also ends the loop.
        while (ReadFull(gz, hdr) == 512 && hdr[0] != 0)
        {
            // Bytes 0–99 hold the name and bytes 124–135 hold the size as octal ASCII, so
            // "00000001750" gives 1000.
            var name = Encoding.ASCII.GetString(hdr, 0, 100).TrimEnd('\0');
            var size = Convert.ToInt64(Encoding.ASCII.GetString(hdr, 124, 12)
                .Trim('\0', ' '), 8);
            // This rounds up to a whole block: a size of 1000 gives 1024, and 0 gives 0.
            var pad = (size + 511) / 512 * 512;

            // Path.GetExtension returns the extension with its leading dot, lowercased here, so
            // the set must contain entries in that form.
            if (!extensions.Contains(Path.GetExtension(name).ToLowerInvariant()))
            {
                Skip(gz, pad);
                continue;
            }

            // Only the matching entry's body is buffered. Skipping the rest of its padding leaves
            // the stream at the next header.
            body = new byte[size];
            ReadFull(gz, body);
            Skip(gz, pad - size);

            // ReadLine splits on \n, \r\n or \r, and a last line without a terminator is still
            // yielded.
            using var tr = new StreamReader(new MemoryStream(body), Encoding.UTF8);
            for (string? line; (line = tr.ReadLine()) != null;)
                yield return (name, line);
        }
    }

    /// <summary>
    /// Anzahl Zeilen je Datei-Endung, ohne Textspeicher — für die Anzeige
    /// der Pro-Datei-Signaturzahl.
    /// </summary>
    public static Dictionary<string, int> CountLines(string path)
    {
        // Keys are lowercase extensions, and entries sharing an extension are summed.
        var counts = new Dictionary<string, int>();

        using var f = File.OpenRead(path);
        f.Position = 512;

        using var gz = new GZipStream(f, CompressionMode.Decompress);
        var hdr = new byte[512];
        var buf = new byte[81920];

        while (ReadFull(gz, hdr) == 512 && hdr[0] != 0)
        {
            var name = Encoding.ASCII.GetString(hdr, 0, 100).TrimEnd('\0');
            var size = Convert.ToInt64(Encoding.ASCII.GetString(hdr, 124, 12)
                .Trim('\0', ' '), 8);
            var pad = (size + 511) / 512 * 512;
            var ext = Path.GetExtension(name).ToLowerInvariant();

            // Empty or extensionless entries add nothing and are skipped whole.
            if (size == 0 || ext.Length == 0)
            {
                Skip(gz, pad);
                continue;
            }

            int lines = 0;
            long rest = size;
            // Newlines are counted, plus one if the last byte isn't a newline: "a\nb" gives 2 and
            // "a\nb\n" also gives 2. Starting at '\n' keeps an empty read from adding a line.
            byte lastByte = (byte)'\n';
            while (rest > 0)
            {
                int r = gz.Read(buf, 0, (int)Math.Min(buf.Length, rest));
                // If the stream ends early, counting stops with what was read so far.
                if (r == 0) break;
                for (int i = 0; i < r; i++)
                    if (buf[i] == (byte)'\n') lines++;
                lastByte = buf[r - 1];
                rest -= r;
            }
            if (lastByte != (byte)'\n') lines++;

            // The body is already consumed, so only its padding is left to skip.
            Skip(gz, pad - size);
            counts[ext] = counts.GetValueOrDefault(ext) + lines;
        }

        return counts;
    }

    /// <summary>
    /// Einträge nacheinander lesen (Dateiname/Inhalt), ohne den gesamten tar
    /// im Speicher zu dekomprimieren.
    /// </summary>
    public static IEnumerable<(string File, byte[] Content)> ReadEntries(string path,
        ISet<string> extensions)
    {
        using var f = File.OpenRead(path);
        f.Position = 512;

        using var gz = new GZipStream(f, CompressionMode.Decompress);
        var hdr = new byte[512];

        while (ReadFull(gz, hdr) == 512 && hdr[0] != 0)
        {
            var name = Encoding.ASCII.GetString(hdr, 0, 100).TrimEnd('\0');
            var size = Convert.ToInt64(Encoding.ASCII.GetString(hdr, 124, 12)
                .Trim('\0', ' '), 8);
            var pad = (size + 511) / 512 * 512;

            if (!extensions.Contains(Path.GetExtension(name).ToLowerInvariant()))
            {
                Skip(gz, pad);
                continue;
            }

            // Each entry gets a new array, so a caller may keep the yielded bytes.
            var body = new byte[size];
            ReadFull(gz, body);
            Skip(gz, pad - size);

            yield return (name, body);
        }
    }

    /// <summary>
    /// GZipStream may return fewer bytes than asked for, so this loops. A result below buf.Length
    /// means the end of the stream.
    /// </summary>
    private static int ReadFull(Stream s, byte[] buf)
    {
        int n = 0;
        while (n < buf.Length)
        {
            int r = s.Read(buf, n, buf.Length - n);
            if (r == 0) break;
            n += r;
        }
        return n;
    }

    /// <summary>
    /// A decompression stream can't seek, so bytes are read and discarded. The loop stops early at
    /// the end of the stream.
    /// </summary>
    private static void Skip(Stream s, long count)
    {
        var buf = new byte[81920];
        while (count > 0)
        {
            int r = s.Read(buf, 0, (int)Math.Min(buf.Length, count));
            if (r == 0) break;
            count -= r;
        }
    }
}

/// <summary>
/// Datenbank-Update über cvdupdate (PyPI). Das Verzeichnis wird als dbdir
/// gesetzt, damit die Datenbanken dort landen.
/// </summary>
public static class CvdUpdateRunner
{
    /// <summary>Python aus dem PATH (echte Installation, kein Store-Stub).</summary>
    public static string? FindPython()
    {
        // An unset PATH gives an empty list, and directories are tried in PATH order.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator))
        {
            if (string.IsNullOrWhiteSpace(dir)
                || dir.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                // Quotes around the entry are removed, and the first directory holding python.exe
                // wins.
                var exe = Path.Combine(dir.Trim('"'), "python.exe");
                if (File.Exists(exe)) return exe;
            }
            catch (ArgumentException) { }
        }
        return null;
    }

    public static async Task<(bool Success, string Output)> RunAsync(string dbDir,
        CancellationToken ct = default)
    {
        var py = FindPython();
        if (py == null)
            return (false, "Python wurde nicht gefunden (für cvdupdate nötig).");

        Directory.CreateDirectory(dbDir);

        // dbdir persistieren, damit das Update genau dorthin schreibt
        var set = await Run(py, ["-m", "cvdupdate", "config", "set",
            "--dbdir", dbDir], ct);
        // The update runs only if config set exited with code 0; otherwise its output is returned
        // with a setup hint.
        if (!set.Success)
            return (false, "cvdupdate nicht eingerichtet (pip install cvdupdate): " + set.Output);

        return await Run(py, ["-m", "cvdupdate", "update"], ct);
    }

    private static async Task<(bool Success, string Output)> Run(string exe,
        string[] args, CancellationToken ct)
    {
        // With no shell, each ArgumentList item is passed as its own argument, so a dbDir with
        // spaces stays whole.
        var psi = new System.Diagnostics.ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        try
        {
            using var p = System.Diagnostics.Process.Start(psi)!;
            // Both pipes are read at the same time before waiting, so a full output buffer can't
            // stall the child.
            var so = p.StandardOutput.ReadToEndAsync(ct);
            var se = p.StandardError.ReadToEndAsync(ct);
            try { await p.WaitForExitAsync(ct); }
            catch (OperationCanceledException) { try { p.Kill(true); } catch { } throw; }
            bool ok = p.ExitCode == 0;
            var output = await so;
            var err = await se;
            // Success depends only on the exit code, and stdout and stderr are joined for display.
            return (ok, (output + "\n" + err).Trim());
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            // If the process can't start, the method returns false with the message instead of
            // throwing.
            return (false, ex.Message);
        }
    }
}

/// <summary>
/// Signaturzahlen + Version der Datenbanken.
/// </summary>
public sealed record ClamVersions(string ClamAv, int Main, int Daily,
    DateTime DailyTime, int Bytecode)
{
    /// <summary>Wert einer Datenbank per Name, 0 ohne Eintrag.</summary>
    public int Of(string db) => db switch
    {
        "main" => Main,
        "daily" => Daily,
        "bytecode" => Bytecode,
        _ => 0,
    };

    /// <summary>"version:main:daily:zeit:…:bytecode" (mindestens 8 Felder)</summary>
    public static ClamVersions? Parse(string txt)
    {
        // Null input is tolerated and surrounding quotes are removed. Fields 1, 2, 3 and 7 are
        // main, daily, Unix seconds and bytecode, and fields 4–6 are ignored.
        var p = (txt ?? "").Trim().Trim('"').Split(':');
        if (p.Length < 8 || !int.TryParse(p[1], out var main)
            || !int.TryParse(p[2], out var daily)
            || !long.TryParse(p[3], out var time)
            || !int.TryParse(p[7], out var bytecode))
            return null;

        // The Unix seconds become a UTC DateTime.
        return new ClamVersions(p[0], main, daily,
            DateTimeOffset.FromUnixTimeSeconds(time).UtcDateTime, bytecode);
    }
}
