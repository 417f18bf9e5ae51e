/*
 * Builds ransomware evidence packages with EvidenceCollector over the backup rig's settings, log
 * and service, and checks what ends up in the ZIP. Collector wires a collector to a data folder in
 * the rig and, when given one, to a fixed list of search roots in place of its own. Each fact
 * plants files that look encrypted, ransom notes or plain files, calls Collect with an alert, then
 * reads counts from the result and entries from the archive. Sha gives lowercase hex SHA-256, the
 * form sha256sum prints, so hashes in the result and in hashes.sha256 compare as plain strings.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SecManager.Core.Detection;
using SecManager.Core.Events;
using SecManager.Core.Forensics;

namespace SecManager.Tests.Backup;

/// <summary>The evidence package after a ransomware alert, and the rules of its selection.</summary>
public sealed class EvidenceTests : IDisposable
{
    /// <summary>
    /// The text holds each of the five keywords the manifest is expected to list, in the order they
    /// appear here.
    /// </summary>
    private const string Ransom = "All your files are encrypted. Send 0.5 BTC to our wallet, see http://xyz.onion";
    private readonly BackupRig _r = new();
    public void Dispose() => _r.Dispose();

    /// <summary>
    /// Alert builds one critical alert whose first and last times are the same instant; only that
    /// instant changes between facts.
    /// </summary>
    private static DetectionAlert Alert(DateTime first) => new()
    { Id = "A-7", Title = "Ransomware", FirstTime = first, LastTime = first, Severity = AlertSeverity.Critical, Score = 90, Reasons = ["Massenänderung"] };

    /// <summary>
    /// Without roots, the collector picks its own search roots; the facts that pass a function
    /// limit the search to the folders it returns.
    /// </summary>
    private EvidenceCollector Collector(Func<IEnumerable<string>>? roots = null)
        => new(() => _r.Settings, _r.Log, _r.T["data"], _r.Service, roots: roots);

    private static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    [Fact]
    public async Task Collect_PacksSamplesNotesOriginalsEventsAndHashes_ThatSha256sumAccepts()
    {
        // Three documents are backed up first, so each later sample can be paired with its
        // original in generation g.
        for (var i = 0; i < 3; i++) _r.T.Write($"docs/report{i}.docx", "Quartalsbericht " + i + new string('x', 300));
        var g = await _r.Run();
        _r.Service.Verify(g.Id);
        for (var i = 0; i < 3; i++)
        {
            // Each report is replaced by a random 3000-byte .locked file and the plain one is
            // deleted, so the only copy of its text is in the backup.
            _r.T.Write($"docs/report{i}.docx.locked", RandomNumberGenerator.GetBytes(3000));
            File.Delete(_r.Src($"report{i}.docx"));
        }
        _r.T.Write("docs/README_DECRYPT.txt", Ransom);
        // Random bytes in an .exe are not taken as a sample; the expected Excluded count of one
        // fits this file.
        _r.T.Write("docs/decrypt.exe", RandomNumberGenerator.GetBytes(600));
        _r.Log.Write(EventLevel.Critical, "Ransomware", "Massenhafte Umbenennung");

        // The alert starts a minute back, so every file written above is newer than it;
        // IncludeOriginals adds the originals/ entries.
        var res = Collector().Collect(Alert(DateTime.Now.AddMinutes(-1)), _r.T["out"], new EvidenceOptions { IncludeOriginals = true });

        // The three .locked files are found and all taken as samples, README_DECRYPT.txt is the
        // one note, and decrypt.exe is the one excluded file.
        Assert.Equal((3, 1, 1, 3), (res.Samples, res.Notes, res.Excluded, res.EncryptedFound));
        Assert.Equal(Sha(File.ReadAllBytes(res.ZipPath)), res.ZipSha256);
        using var zip = ZipFile.OpenRead(res.ZipPath);
        // Read copies one entry fully into memory; a name that is not in the archive fails with a
        // NullReferenceException on Open.
        byte[] Read(string name) { using var s = zip.GetEntry(name)!.Open(); var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); }
        // Sorted ordinally, so upper-case README.txt comes before the lower-case names and the
        // folder entries follow the top-level files.
        Assert.Equal(["README.txt", "events.jsonl", "hashes.sha256", "iocs.json", "manifest.json",
            "originals/sample-001.orig", "originals/sample-002.orig", "originals/sample-003.orig", "ransom-notes/note-01.txt",
            "samples/sample-001.docx.locked", "samples/sample-002.docx.locked", "samples/sample-003.docx.locked"],
            zip.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        // As "sha256sum -c hashes.sha256" reads it: every line names an entry and its hash.
        var lines = Encoding.UTF8.GetString(Read("hashes.sha256")).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Four lines are expected; each holds 64 hex digits, two separator characters, and then
        // the entry name starting at index 66.
        Assert.Equal(4, lines.Length);
        Assert.All(lines, l => Assert.Equal(l[..64], Sha(Read(l[66..]))));
        // The originals still start with the report text even though those files were deleted from
        // the source.
        Assert.All(Enumerable.Range(1, 3), i => Assert.StartsWith("Quartalsbericht ", Encoding.UTF8.GetString(Read($"originals/sample-00{i}.orig"))));
        Assert.Equal(Ransom, Encoding.UTF8.GetString(Read("ransom-notes/note-01.txt")));
        var man = JsonDocument.Parse(Read("manifest.json")).RootElement;
        Assert.Equal("A-7", man.GetProperty("alert").GetProperty("id").GetString());
        // The first sample records in the manifest that its original was included.
        Assert.True(man.GetProperty("samples")[0].GetProperty("originalPairing").GetProperty("included").GetBoolean());
        // Keywords are listed in lower case: BTC in the note appears as btc.
        Assert.Equal(["your files", "encrypted", "btc", "wallet", ".onion"],
            man.GetProperty("ransomNotes")[0].GetProperty("keywords").EnumerateArray().Select(k => k.GetString()));
        var iocs = JsonDocument.Parse(Read("iocs.json")).RootElement;
        Assert.Equal("README_DECRYPT.txt", iocs.GetProperty("ransomNoteFilenames")[0].GetString());
        Assert.Contains("Massenhafte Umbenennung", Encoding.UTF8.GetString(Read("events.jsonl")));
        // Collect also logs a line under the source Reaktion that starts with the sample count.
        Assert.Contains(_r.Log.Recent(), e => e.Source == "Reaktion" && e.Message.StartsWith("Beweispaket erstellt: 3 Stichproben"));
    }

    /// <summary>
    /// A note needs both a note-like name and ransom-like content: invoice.txt with the ransom
    /// text, readme.txt with plain text and decrypt.exe all count zero, while an HTML page saying
    /// the files are encrypted in German counts one.
    /// </summary>
    [Theory]
    [InlineData("README_DECRYPT.txt", Ransom, 1)]
    [InlineData("how_to_recover.html", "<p>Ihre Dateien sind verschlüsselt.</p>", 1)]
    [InlineData("readme.txt", "Installation: run make.", 0)]
    [InlineData("invoice.txt", Ransom, 0)]
    [InlineData("decrypt.exe", Ransom, 0)]
    public void Notes_AreKnownByNameAndContent(string name, string text, int notes)
    {
        // Each case writes one file into its own folder, which is the only root searched.
        _r.T.Write("case/" + name, text);
        var res = Collector(() => [_r.T["case"]]).Collect(Alert(DateTime.Now.AddMinutes(-1)), _r.T["out"]);
        Assert.Equal(notes, res.Notes);
    }

    [Fact]
    public void Selection_TakesOnlyEncryptedLookingFiles_RoundRobinPerExtension()
    {
        for (var i = 0; i < 5; i++) _r.T.Write($"case/f{i}.crypt", RandomNumberGenerator.GetBytes(500 + i));   // unknown, 5 times
        for (var i = 0; i < 4; i++) _r.T.Write($"case/g{i}.abc", RandomNumberGenerator.GetBytes(500));          // unknown, only 4
        _r.T.Write("case/plan.pdf.enc", RandomNumberGenerator.GetBytes(500));                                   // inner document type
        for (var i = 0; i < 5; i++) _r.T.Write($"case/t{i}.log2", new string('a', 500));                         // low entropy
        var res = Collector(() => [_r.T["case"]]).Collect(Alert(DateTime.Now.AddMinutes(-1)), _r.T["out"], new EvidenceOptions { MaxSamples = 3 });

        // Six found fits the five .crypt files plus plan.pdf.enc; the three samples are taken
        // round robin per extension, so the first round takes one .crypt and the .pdf.enc, and the
        // second round takes another .crypt.
        Assert.Equal((6, 3), (res.EncryptedFound, res.Samples));
        using var zip = ZipFile.OpenRead(res.ZipPath);
        // Name[10..] cuts off the ten characters of sample-NNN, so sample-001.crypt gives .crypt;
        // Order sorts the results before they are compared.
        Assert.Equal([".crypt", ".crypt", ".pdf.enc"], zip.Entries.Where(e => e.FullName.StartsWith("samples/"))
            .Select(e => e.Name[10..]).Order());
    }

    [Fact]
    public void Roots_KeepAFilesystemOrDriveRootWhole()
    {
        // A filesystem or drive root contains the temp path, so the temp path is dropped and only
        // the root is kept.
        var root = Path.GetPathRoot(_r.T.Path)!;
        Assert.Equal([root], Collector(() => [root, _r.T.Path]).Roots());
    }

    [Fact]
    public void TheSearch_StopsAtSixtyThousandFiles()
    {
        // Memory-backed where Linux offers it: 60,001 files take seconds to make on a disk.
        var many = Path.Combine(Directory.Exists("/dev/shm") ? "/dev/shm" : _r.T.Path, "sectest-" + Guid.NewGuid().ToString("N"));
        // When /dev/shm is used, the folder lies outside the rig's temp tree, so finally removes
        // it here, even when an assert fails.
        try
        {
            Directory.CreateDirectory(many);
            // i runs from 0 to 60000 inclusive, which makes 60,001 empty files, one over the cap.
            for (var i = 0; i <= 60000; i++) File.Create(Path.Combine(many, i.ToString())).Dispose();
            // An alert from tomorrow: every file is older, so only the count is at work.
            var res = Collector(() => [many]).Collect(Alert(DateTime.Now.AddDays(1)), _r.T["out"]);
            // The warning gives the cap with a German thousands separator.
            Assert.Contains("Sehr viele Dateien: die Suche wurde bei 60.000 Dateien beendet.", res.Warnings);
        }
        finally { Directory.Delete(many, true); }
    }
}
