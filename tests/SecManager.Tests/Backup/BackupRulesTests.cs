/*
 * Drives the backup service through a shared rig (_r) that supplies a source tree, settings, a
 * clock and the event log, and checks the rules its runs keep. Each fact writes files, calls Run
 * one or more times to make generations, then inspects the generation list, the folders under the
 * target, manifests, restores and log entries. The generation list reads newest first, and the
 * pruning, rescue-flag and size-cap checks are all made against that order. xUnit disposes the rig
 * after each fact, so no fact sees the files of another.
 */
using SecManager.Core.Backup;

namespace SecManager.Tests.Backup;

/// <summary>The rules the backup jobs rest on: pruning by count and size, the rescue copy, the
/// file-size cap, cancellation, a manifest that points outside, isolation of the target.</summary>
public sealed class BackupRulesTests : IDisposable
{
    private readonly BackupRig _r = new();
    public void Dispose() => _r.Dispose();

    [Fact]
    public async Task Pruning_KeepsTheNewestGenerations_AndMovesInheritedFilesForward()
    {
        // With two generations kept, four runs leave only g4 and g3; after g1 stores a1, b1 and
        // c1, each later run changes a single file.
        _r.Settings.Backup.KeepGenerations = 2;
        _r.T.Write("docs/a.txt", "a1");
        _r.T.Write("docs/b.txt", "b1");
        _r.T.Write("docs/c.txt", "c1");
        var g1 = await _r.Run();
        _r.T.Write("docs/a.txt", "a2");
        var g2 = await _r.Run();
        _r.T.Write("docs/b.txt", "b3");
        var g3 = await _r.Run();
        _r.T.Write("docs/a.txt", "a4");
        var g4 = await _r.Run();

        Assert.Equal([g4.Id, g3.Id], _r.Service.Generations.Select(g => g.Id));
        Assert.False(Directory.Exists(_r.Gen(g1.Id)));
        Assert.False(Directory.Exists(_r.Gen(g2.Id)));
        // After pruning, g3 holds a copy of each of its three files: b3 is its own, a2 came
        // forward from g2 and c1 from g1, so Stored equals Files.
        Assert.Equal((3, 3), (_r.Service.Generations[1].Files, _r.Service.Generations[1].Stored));
        Assert.All(_r.Service.VerifyAll(), v => Assert.True(v.Ok, v.ToString()));
        var (n, folder) = _r.Service.RestoreToFolder(g3.Id, _r.T["restore"]);
        Assert.Equal(3, n);
        // Restoring g3 gives its own state rather than the newest one (a2, not a4), with the files
        // nested under their source folder docs.
        Assert.Equal(["a2", "b3", "c1"], new[] { "a", "b", "c" }.Select(x => File.ReadAllText(Path.Combine(folder, "docs", x + ".txt"))));
        Assert.Contains(_r.Log.Recent(), e => e.Message == "Alte Generation entfernt: " + g1.Id);
    }

    [Fact]
    public async Task Pruning_BySize_DropsOldGenerations_ButKeepsTheRescueCopyAndTheNewest()
    {
        _r.Settings.Backup.MaxSizeGb = 1;
        _r.T.Write("docs/a.txt", "a1");
        _r.T.Write("docs/b.txt", "b1");
        var g1 = await _r.Run();
        // Moving the clock two days ahead makes g1 more than a day old by the time g2 is made.
        _r.Now = _r.Now.AddDays(2);
        _r.T.Write("docs/a.txt", "a2");
        var g2 = await _r.Run();
        // The oldest generation of more than a day became the rescue copy on its own.
        Assert.True(_r.Service.Generations.Single(g => g.Id == g1.Id).Rescue);
        // 1100L << 20 is 1,153,433,600 bytes, above one gigabyte whether it is read as 10^9 or
        // 2^30 bytes, so this file alone exceeds the cap.
        using (var big = File.Create(Path.Combine(_r.Service.TargetRoot, "other.bin"))) big.SetLength(1100L << 20);
        _r.T.Write("docs/b.txt", "b3");
        var g3 = await _r.Run();

        // Over the cap, g2 goes, while g1 (the rescue copy) and g3 (the newest) stay; g3 must then
        // hold a2 itself, as the next checks read.
        Assert.Equal([g3.Id, g1.Id], _r.Service.Generations.Select(g => g.Id));
        Assert.All(_r.Service.VerifyAll(), v => Assert.True(v.Ok, v.ToString()));
        Assert.Equal("a2", File.ReadAllText(_r.Gen(g3.Id, "files/docs/a.txt")));
        Assert.False(Directory.Exists(_r.Gen(g2.Id)));
    }

    [Fact]
    public async Task FilesOverTwoGigabytes_AreLeftOut_AndNamedInTheEvent()
    {
        _r.T.Write("docs/a.txt", "a");
        // 2147483649 is 2^31 + 1, one byte past 2 GiB, so the image is just over the cap.
        using (var big = File.Create(_r.Src("disk.img"))) big.SetLength(2147483649L);

        var g = await _r.Run();

        // Rel is relative to the source folder, so a.txt appears rather than docs/a.txt, and the
        // image is not listed at all.
        Assert.Equal(["a.txt"], _r.Manifest(g.Id).Entries.Select(e => e.Rel));
        Assert.Contains("1 über 2 GB übersprungen", _r.Log.Recent(10).First(e => e.Message.StartsWith("Sicherung erstellt")).Detail);
    }

    [Fact]
    public async Task ACancelledRun_IsIncomplete_AndRollbackRefusesIt()
    {
        _r.T.Write("docs/a.txt", "a");
        using var cts = new CancellationTokenSource();
        // The rig's clock hook trips the token while the run is under way; clearing it afterwards
        // keeps the later run from being cancelled too.
        _r.OnClock = cts.Cancel;

        var g = (await _r.Service.RunAsync("manual", "", cts.Token))!;
        _r.OnClock = null;

        Assert.False(g.Complete);
        Assert.False(_r.Manifest(g.Id).Complete);
        // Rollback refuses a generation whose run did not finish, and the exception carries
        // exactly this message.
        Assert.Equal("Generation ist unvollständig.", Assert.Throws<InvalidOperationException>(() => _r.Service.Rollback(g.Id)).Message);
        // The gate is free again.
        Assert.True((await _r.Run()).Complete);
    }

    [Fact]
    public async Task Restore_SkipsManifestEntriesThatPointOutsideTheFolder()
    {
        _r.T.Write("docs/a.txt", "a");
        var g = await _r.Run();
        var path = _r.Gen(g.Id, "manifest.json");
        // Rewriting the stored name in manifest.json makes the entry climb three levels up, out of
        // any restore folder.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"a.txt\"", "\"../../../escaped.txt\""));
        // The stored copy the bad entry resolves to exists, so only the path check keeps it in.
        File.WriteAllText(Path.Combine(_r.Service.TargetRoot, "escaped.txt"), "a");

        var (n, _) = _r.Service.RestoreToFolder(g.Id, _r.T["restore"]);

        // Nothing is restored, and nothing lands beside the restore folder.
        Assert.Equal(0, n);
        Assert.False(File.Exists(_r.T["escaped.txt"]));
    }

    [Theory]
    [InlineData("/etc/sec-backup", false, "Gleiches Dateisystem")]
    [InlineData("/proc/self", true, "Anderes Dateisystem (/proc")]
    public void Isolation_OnLinux_JudgesTheMountOfTheTarget(string path, bool separate, string says)
    {
        // Off Linux, the theory returns at once and passes without checking anything.
        if (!OperatingSystem.IsLinux()) return;
        // IsolationUnix is expected to judge a path under /etc as not separate and /proc/self as
        // separate, with a Description that opens on the given text.
        var i = BackupService.IsolationUnix(path);
        Assert.Equal(separate, i.Separate);
        Assert.StartsWith(says, i.Description);
    }
}
