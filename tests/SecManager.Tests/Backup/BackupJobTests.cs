/*
 * Drives BackupService through BackupRig: each test writes files into the docs source, runs
 * generations while the rig's clock moves an hour per run, then checks manifests, stored copies,
 * verify results, restores, rollbacks with undo, rescue pins and exports, and generations started
 * by alarms. A later generation holds an unchanged file only as a reference to the generation that
 * stored it, so damage in an older generation also shows up in newer ones, and several tests rely
 * on that. Every test gets its own rig, disposed afterwards.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SecManager.Core.Events;

namespace SecManager.Tests.Backup;

/// <summary>Each backup job as a caller joins the service: generations, verify, restore, rollback
/// and undo, rescue copy, alert snapshots.</summary>
public sealed class BackupJobTests : IDisposable
{
    private readonly BackupRig _r = new();
    public void Dispose() => _r.Dispose();

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, the form the manifest uses.
    /// </summary>
    private static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    [Fact]
    public async Task Backup_SecondGenerationStoresOnlyTheChangedFile_AndPublishesItsMetadata()
    {
        _r.T.Write("docs/a.txt", "alpha");
        _r.T.Write("docs/sub/b.txt", "bravo");
        _r.T.Write("docs/c.txt", "charlie");
        // The lock file, the .tmp file and desktop.ini must be skipped, so the first generation
        // counts 3 files, not 6.
        _r.T.Write("docs/~$a.docx", "lock");
        _r.T.Write("docs/x.tmp", "temp");
        _r.T.Write("docs/desktop.ini", "ini");
        var sink = new ListSink();
        // The sink receives the metadata JSON after every run, two publishes for the two runs
        // here.
        _r.Service.RegisterMetadataSink(sink);

        var g1 = await _r.Run();
        _r.T.Write("docs/a.txt", "alpha 2");
        File.Delete(_r.Src("c.txt"));
        // A newer timestamp with unchanged content must not store the file again.
        File.SetLastWriteTimeUtc(_r.Src("sub/b.txt"), DateTime.UtcNow.AddHours(2)); // touched, same content
        var g2 = await _r.Run();

        // The first generation stores all three files; the second sees two, since c.txt is gone,
        // and stores only the changed a.txt.
        Assert.Equal((3, 3, true), (g1.Files, g1.Stored, g1.Complete));
        Assert.Equal((2, 1, true), (g2.Files, g2.Stored, g2.Complete));
        var m = _r.Manifest(g2.Id);
        // Stored names the generation that holds the bytes: a.txt in the second generation, b.txt
        // by reference to the first.
        Assert.Equal([("a.txt", Sha("alpha 2"), g2.Id), ("sub/b.txt", Sha("bravo"), g1.Id)],
            m.Entries.OrderBy(e => e.Rel).Select(e => (e.Rel, e.Sha256, e.Stored)));
        Assert.False(File.Exists(_r.Gen(g2.Id, "files/docs/sub/b.txt")));
        // The older generation stays as it was.
        Assert.Equal("alpha", File.ReadAllText(_r.Gen(g1.Id, "files/docs/a.txt")));
        Assert.Equal(3, _r.Manifest(g1.Id).Entries.Count);
        // Generations are listed newest first.
        Assert.Equal([g2.Id, g1.Id], _r.Service.Generations.Select(g => g.Id));
        var meta = JsonDocument.Parse(sink.Json[^1]).RootElement;
        Assert.Equal("secbackup/1", meta.GetProperty("format").GetString());
        Assert.Equal(2, meta.GetProperty("generations").GetArrayLength());
        Assert.Equal(2, sink.Json.Count);
    }

    [Fact]
    public async Task Verify_CatchesACorruptedOrMissingStoredFile_AChangedManifest_AndAnUnknownId()
    {
        _r.T.Write("docs/a.txt", "alpha");
        _r.T.Write("docs/b.txt", "bravo");
        var g = await _r.Run();
        var g2 = await _r.Run();
        // Running a generation does not make it clean; only a passing Verify does.
        Assert.Null(_r.Service.LastClean());
        Assert.True(_r.Service.Verify(g.Id).Ok);
        Assert.Equal(g.Id, _r.Service.LastClean()?.Id);
        // A named source that is missing (an unplugged drive) was not read, so its generation is not clean.
        _r.Settings.Backup.Sources.Add(_r.T["usb"]);
        var cut = await _r.Run();
        // The incomplete run is reported as a warning.
        Assert.Equal((false, EventLevel.Warning), (cut.Complete, _r.Log.Recent(1)[0].Level));
        // The first " | " part of the detail names the missing source.
        Assert.EndsWith("Quelle fehlt: " + _r.T["usb"], _r.Log.Recent(1)[0].Detail!.Split(" | ")[0]);
        // The cut generation verifies fine yet is not clean, so LastClean stays on g.
        Assert.True(_r.Service.Verify(cut.Id).Ok);
        Assert.Equal(g.Id, _r.Service.LastClean()?.Id);

        _r.Damage(_r.Gen(g.Id, "files/docs/a.txt"), "encrypted");
        File.Delete(_r.Gen(g.Id, "files/docs/b.txt"));
        var v = _r.Service.Verify(g.Id);

        // One stored file is missing and one corrupt, while the manifest itself is unchanged.
        Assert.Equal((1, 1, 1, false, false), (v.Checked, v.Missing, v.Corrupt, v.ManifestChanged, v.Ok));
        // g is no longer clean and no other generation passed a verify, so nothing counts as
        // clean.
        Assert.Null(_r.Service.LastClean());
        var e = _r.Log.Recent(1)[0];
        Assert.Equal((EventLevel.Critical, "Sicherung beschädigt oder verändert: Generation " + g.Id), (e.Level, e.Message));

        // A trailing space keeps the manifest valid JSON but changes its bytes, and Verify still
        // notices.
        File.AppendAllText(_r.Gen(g2.Id, "manifest.json"), " ");
        Assert.True(_r.Service.Verify(g2.Id).ManifestChanged);
        // An unknown generation id fails instead of throwing.
        Assert.False(_r.Service.Verify("20000101-000000").Ok);
        // Every generation now fails: g is damaged, g2's manifest changed, and the later
        // generation refers to g's damaged files.
        Assert.All(_r.Service.VerifyAll(), x => Assert.False(x.Ok));
    }

    [Fact]
    public async Task Verify_KeepsARescuePinMadeWhileItHashes()
    {
        // mkfifo is only available here on Linux; on other systems the test returns without
        // checking anything.
        if (!OperatingSystem.IsLinux()) return;
        _r.T.Write("docs/a.txt", "alpha");
        var g = await _r.Run();
        // A pipe in place of the stored copy holds Verify in its hashing until the pin is made.
        var stored = _r.Gen(g.Id, "files/docs/a.txt");
        File.Delete(stored);
        // Opening a pipe blocks until the other end is opened too.
        Process.Start("mkfifo", [stored]).WaitForExit();

        var verify = Task.Run(() => _r.Service.Verify(g.Id));
        var pipe = Task.Run(() => new FileStream(stored, FileMode.Open, FileAccess.Write));
        // The writer's open completes only once Verify has opened the pipe to read, so finishing
        // first shows Verify is mid-hash.
        Assert.Same(pipe, await Task.WhenAny(pipe, verify));
        using (var w = await pipe)
        {
            // The pin is made while Verify is still hashing; writing the original text lets the
            // hash match once the writer closes.
            Assert.True(_r.Service.PinRescue(g.Id));
            w.Write("alpha"u8);
        }

        Assert.True((await verify).Ok);
        // The pin made during Verify survives; Verify's own update did not overwrite it.
        Assert.True(_r.Service.Generations.Single().Rescue);
    }

    [Fact]
    public async Task Restore_WritesTheWholeGenerationIntoAFreshFolder_EvenForASourceEndingInSlash_OrTwoOfTheSameName()
    {
        // A source ending in a slash and a second source also named docs.
        _r.Settings.Backup.Sources[0] = _r.T["docs"] + "/";
        _r.Settings.Backup.Sources.Add(_r.T["more/docs"]);
        _r.T.Write("docs/a.txt", "alpha");
        _r.T.Write("more/docs/a.txt", "more");
        _r.T.Write("docs/sub/b.txt", "bravo");
        await _r.Run();
        _r.T.Write("docs/a.txt", "alpha 2");
        var g2 = await _r.Run();
        // Deleting b.txt from the source shows that the restore reads only the backup.
        File.Delete(_r.Src("sub/b.txt"));

        var (n, folder) = _r.Service.RestoreToFolder(g2.Id, _r.T["restore"]);

        // Three files: both a.txt files and b.txt, which the second generation holds by reference
        // to the first.
        Assert.Equal(3, n);
        Assert.Equal(_r.T["restore/SEC-Wiederherstellung-" + g2.Id], folder);
        // The second source named docs is restored as docs-2.
        Assert.Equal("more", File.ReadAllText(Path.Combine(folder, "docs-2/a.txt")));
        Assert.Equal("alpha 2", File.ReadAllText(Path.Combine(folder, "docs/a.txt")));
        Assert.Equal("bravo", File.ReadAllText(Path.Combine(folder, "docs/sub/b.txt")));
        Assert.False(File.Exists(_r.Src("sub/b.txt")));
    }

    [Fact]
    public async Task Rollback_RestoresTheSourcesAndSetsTwinsAside_UndoPutsItAllBack()
    {
        _r.T.Write("docs/report.txt", "quarterly");
        _r.T.Write("docs/keep.txt", "same");
        _r.T.Write("docs/gone.txt", "deleted later");
        var g = await _r.Run();
        // Overwriting report.txt and adding a .locked twin stands in for an encryption attack.
        _r.T.Write("docs/report.txt", "x9$#encrypted");
        _r.T.Write("docs/report.txt.locked", "encrypted twin");
        _r.T.Write("docs/new.txt", "made after the backup");
        File.Delete(_r.Src("gone.txt"));

        var j = _r.Service.Rollback(g.Id);

        Assert.Equal(g.Id, j.GenerationId);
        // report.txt and gone.txt are restored and the twin is set aside; keep.txt is unchanged,
        // so it needs no item, and new.txt, absent from the backup, is left as it is.
        Assert.Equal(["restored", "restored", "twin"], j.Items.Select(i => i.Kind).Order());
        Assert.Equal("quarterly", File.ReadAllText(_r.Src("report.txt")));
        Assert.Equal("deleted later", File.ReadAllText(_r.Src("gone.txt")));
        Assert.False(File.Exists(_r.Src("report.txt.locked")));
        Assert.True(File.Exists(_r.Src("new.txt")));
        // The finished rollback is listed so it can be undone.
        Assert.Equal([j.Id], _r.Service.Rollbacks());

        // The first count matches the three items of the job.
        Assert.Equal((3, 0), _r.Service.UndoRollback(j.Id));
        Assert.Equal("x9$#encrypted", File.ReadAllText(_r.Src("report.txt")));
        Assert.Equal("encrypted twin", File.ReadAllText(_r.Src("report.txt.locked")));
        // Undo removes gone.txt again, since it did not exist before the rollback.
        Assert.False(File.Exists(_r.Src("gone.txt")));
        Assert.Equal("same", File.ReadAllText(_r.Src("keep.txt")));
    }

    [Fact]
    public async Task Rollback_RefusesADamagedGeneration_OrOneInheritingFromIt_AndTouchesNoFile()
    {
        _r.T.Write("docs/a.txt", "alpha");
        _r.T.Write("docs/b.txt", "bravo");
        var g = await _r.Run();
        _r.T.Write("docs/b.txt", "bravo 2");
        var g2 = await _r.Run();
        _r.T.Write("docs/a.txt", "now");
        _r.Damage(_r.Gen(g.Id, "files/docs/a.txt"), "bad");

        // The damaged generation is refused before any file is touched.
        Assert.Throws<InvalidOperationException>(() => _r.Service.Rollback(g.Id));
        // g2 holds a.txt only by reference to the damaged copy in g.
        Assert.Throws<InvalidOperationException>(() => _r.Service.Rollback(g2.Id));
        // The source still holds what was there before both refused rollbacks, and no rollback job
        // was recorded.
        Assert.Equal("now", File.ReadAllText(_r.Src("a.txt")));
        Assert.Empty(_r.Service.Rollbacks());
    }

    [Fact]
    public async Task Rollback_ThatThrowsMidway_ListsWhatItSetAside_SoUndoPutsItBack()
    {
        _r.T.Write("docs/a.txt", "alpha");
        _r.T.Write("docs/sub/b.txt", "bravo");
        var g = await _r.Run();
        _r.T.Write("docs/a.txt", "encrypted");
        // A folder now stands where sub/b.txt was, so its copy throws after a.txt (files come before subfolders) was set aside.
        File.Delete(_r.Src("sub/b.txt"));
        Directory.CreateDirectory(_r.Src("sub/b.txt"));

        // The copy onto the folder throws an IOException out of Rollback.
        Assert.ThrowsAny<IOException>(() => _r.Service.Rollback(g.Id));
        // a.txt had already been restored before the failure.
        Assert.Equal("alpha", File.ReadAllText(_r.Src("a.txt")));
        // The job is recorded despite the exception, and undo puts back the one item set aside.
        Assert.Equal((1, 0), _r.Service.UndoRollback(Assert.Single(_r.Service.Rollbacks())));
        Assert.Equal("encrypted", File.ReadAllText(_r.Src("a.txt")));
    }

    [Fact]
    public async Task RescueCopy_IsPinnedAndExportedWithEveryFile_AlsoWhenTheGenerationHoldsNone()
    {
        _r.T.Write("docs/a.txt", "alpha");
        _r.T.Write("docs/b.txt", "bravo");
        var g1 = await _r.Run();
        _r.T.Write("docs/a.txt", "alpha 2");
        var g2 = await _r.Run();

        // Only one generation is pinned at a time: pinning g2 moves the pin from g1, pinning it
        // again still succeeds, and an unknown id yields false.
        Assert.True(_r.Service.PinRescue(g1.Id));
        Assert.True(_r.Service.PinRescue(g2.Id));
        Assert.True(_r.Service.PinRescue(g2.Id));
        Assert.False(_r.Service.PinRescue("20000101-000000"));
        Assert.Equal([g2.Id], _r.Service.Generations.Where(g => g.Rescue).Select(g => g.Id));
        // Pinning does not change the newest-first order.
        Assert.Equal([g2.Id, g1.Id], _r.Service.Generations.Select(g => g.Id));
        var dest = _r.Service.ExportRescueCopy(g2.Id, _r.T["usb"]);

        Assert.Equal(_r.T["usb/SEC-Rettungskopie-" + g2.Id], dest);
        Assert.Equal("alpha 2", File.ReadAllText(Path.Combine(dest, "files/docs/a.txt")));
        Assert.Equal("bravo", File.ReadAllText(Path.Combine(dest, "files/docs/b.txt")));
        var own = System.Text.Json.JsonSerializer.Deserialize<SecManager.Core.Backup.BackupManifest>(File.ReadAllText(Path.Combine(dest, "manifest.json")))!;
        // The exported manifest names the exported generation for every entry, so the copy stands
        // alone although b.txt was stored in g1.
        Assert.All(own.Entries, e => Assert.Equal(g2.Id, e.Stored));

        // With every source file deleted, the next generation holds no files at all.
        foreach (var f in Directory.GetFiles(_r.T["docs"])) File.Delete(f);
        var empty = await _r.Run();
        var emptyDest = _r.Service.ExportRescueCopy(empty.Id, _r.T["usb"]);
        // Even an empty generation is exported with its manifest.
        Assert.True(File.Exists(Path.Combine(emptyDest, "manifest.json")));
    }

    [Fact]
    public async Task Attach_TakesAnAlertGenerationOnARansomwareOrDeceptionAlarm_AtMostOnceInFiveMinutes()
    {
        // The alert path is tested with backups switched on.
        _r.Settings.Backup.Enabled = true;
        _r.T.Write("docs/a.txt", "alpha");
        _r.Service.Attach(_r.Log);

        // A critical ransomware event starts an alert generation.
        _r.Log.Write(EventLevel.Critical, "Ransomware", "Massenänderung");
        await Until(() => _r.Service.Generations.Count == 1);
        // A run still in progress turns an alarm away; a manual run let in shows the alert run has ended.
        while (await _r.Service.RunAsync() == null) await Task.Delay(50);
        _r.Log.Write(EventLevel.Warning, "Ransomware", "noch einmal");
        // The clock moves ten minutes on, past the five-minute window of the first alert.
        _r.Now = _r.Now.AddMinutes(10);
        _r.Log.Write(EventLevel.Info, "Ransomware", "aktiv");
        _r.Log.Write(EventLevel.Warning, "Deception", "nur Warnung");
        // Of the events after the first alert, only this critical Deception one yields an alert
        // generation, as the reasons at the end show.
        _r.Log.Write(EventLevel.Critical, "Deception", "Köder berührt");
        await Until(() => _r.Service.Generations.Count == 3);
        // A short wait gives any extra run time to appear before the count is checked.
        await Task.Delay(200);

        // An alert generation's reason is the event's source and message joined by a colon.
        Assert.Equal(["Deception: Köder berührt", "Ransomware: Massenänderung"], _r.Service.Generations.Where(g => g.Kind == "alert").Select(g => g.Reason));
        Assert.Equal(3, _r.Service.Generations.Count);
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 200 times at 50 ms, about ten seconds, and then asserts so that a timeout
        // fails the test.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }
}
