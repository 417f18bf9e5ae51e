using SecManager.Core.Integrity;
using SecManager.Core.Linux;

namespace SecManager.Tests.Integrity;

/// <summary>The integrity check as its callers run it: baseline, comparison, acceptance.</summary>
[Collection("Console")]
public sealed class IntegrityServiceTests
{
    private sealed class FixedCollector(string category, Func<CollectorResult> collect) : ICollector
    {
        public string Category => category;
        public CollectorResult Collect(CancellationToken ct) => collect();
    }

    [Fact]
    public void FirstRunStoresBaseline_LaterRunListsChange_UntilAccepted()
    {
        using var home = new TempDir();
        using var data = new TempDir();
        var oldHome = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", home.Path);   // the autostart collector reads ~/.config/autostart
        try
        {
            ICollector[] collectors = [new LinuxAutostartCollector()];
            var first = new IntegrityService(data.Path, collectors).Run();
            Assert.True(first.FirstRun);
            Assert.Empty(first.Changes);

            home.Write(".config/autostart/updater.desktop", "[Desktop Entry]\nName=Updater\nExec=/tmp/updater --quiet\n");
            var svc = new IntegrityService(data.Path, collectors);   // a restart reads the stored baseline
            Assert.Equal(first.Current.Taken, svc.Baseline!.Taken);
            var second = svc.Run();
            Assert.False(second.FirstRun);
            Assert.Equal(first.Current.Taken, second.BaselineTaken);
            var c = Assert.Single(second.Changes);
            Assert.Equal((ChangeKind.Added, "Autostart", "Benutzer: updater.desktop", "/tmp/updater --quiet", Severity.Medium),
                         (c.Kind, c.Category, c.Key, c.After, c.Severity));
            Assert.Same(second, svc.LastReport);
            Assert.Single(svc.Run().Changes);   // the baseline stays until the user accepts

            svc.AcceptAsBaseline(second.Current);
            Assert.Empty(new IntegrityService(data.Path, collectors).Run().Changes);
        }
        finally { Environment.SetEnvironmentVariable("HOME", oldHome); }
    }

    [Fact]
    public void FailingCollectorIsAWarning_RisksComeOnEveryRun_DamagedBaselineStartsOver()
    {
        using var data = new TempDir();
        var risk = new IntegrityItem("Sicherheitseinstellungen", "Firewall", "aus", Severity.High, "Es ist keine Firewall aktiv.");
        var plain = new IntegrityItem("Sicherheitseinstellungen", "Secure Boot", "an", Severity.Medium);
        ICollector[] collectors =
        [
            new FixedCollector("Dienste", () => throw new IOException("systemctl fehlt")),
            new FixedCollector("Sicherheitseinstellungen", () => new([risk, plain], ["SSH nicht lesbar."])),
        ];
        var svc = new IntegrityService(data.Path, collectors);
        var first = svc.Run();
        Assert.True(first.FirstRun);
        Assert.Equal([risk], first.Risks);
        Assert.Equal(["Dienste: systemctl fehlt", "SSH nicht lesbar."], first.Current.Warnings);
        var second = svc.Run();
        Assert.Equal([risk], second.Risks);
        Assert.Empty(second.Changes);
        Assert.Throws<OperationCanceledException>(() => svc.Run(new CancellationToken(true)));

        data.Write("integrity-baseline.json", "{ kaputt");
        var fresh = new IntegrityService(data.Path, collectors);
        Assert.Null(fresh.Baseline);
        Assert.True(fresh.Run().FirstRun);
    }
}
