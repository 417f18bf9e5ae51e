/*
 * Checks how two integrity snapshots are compared. Items are matched by category and key, a
 * Changed entry needs a different value, and the resulting list is ordered from worst severity
 * down. A second test pins that an item counts as a risk whenever its risk text is not null.
 */
using SecManager.Core.Integrity;

namespace SecManager.Tests.Integrity;

public sealed class SnapshotDiffTests
{
    /// <summary>
    /// Wraps the given items in a snapshot stamped with the current time and an empty second
    /// collection.
    /// </summary>
    private static Snapshot Snap(params IntegrityItem[] items) => new(DateTime.Now, [.. items], []);

    [Fact]
    public void Compare_FindsAddedChangedRemoved_ByCategoryAndKey_WorstFirst()
    {
        var baseline = Snap(
            new("Konten", "Konto: alice", "UID 1000", Severity.Medium),
            new("Konten", "Konto: bob", "UID 1001", Severity.Medium),
            new("Offene Ports", "Port 22/tcp", "lauscht", Severity.Low),
            new("Dienste", "ssh.service", "Distribution", Severity.Info),
            new("Autostart", "rc.local: x", "aktiv", Severity.High));
        // bob is absent here, rc.local is unchanged and port 4444 is new, so exactly one Changed,
        // one Removed and one Added entry are expected.
        var current = Snap(
            new("Konten", "Konto: alice", "UID 0", Severity.High),                     // changed
            new("Offene Ports", "Port 22/tcp", "lauscht", Severity.High, "neu bewertet"),// same value: no change
            new("Dienste", "ssh.service", "Distribution", Severity.Info),
            new("Dienste", "ssh.service", "lokal 00", Severity.Medium),                 // duplicate key: the first counts
            new("Autostart", "rc.local: x", "aktiv", Severity.High),
            new("Offene Ports", "Port 4444/tcp", "lauscht", Severity.Low));             // added

        var changes = SnapshotDiff.Compare(baseline, current);

        // Changed carries the current severity (High, not the baseline's Medium), Removed keeps
        // the baseline's and Added the current one, which gives the order High, Medium, Low.
        Assert.Equal(
            [
                (ChangeKind.Changed, "Konto: alice", "UID 1000", "UID 0", Severity.High),
                (ChangeKind.Removed, "Konto: bob", "UID 1001", null, Severity.Medium),
                (ChangeKind.Added, "Port 4444/tcp", null, "lauscht", Severity.Low),
            ],
            changes.Select(c => (c.Kind, c.Key, c.Before, c.After, c.Severity)));
        // For an Added change the signature joins kind, category, key and new value with '|'.
        Assert.Equal("Added|Offene Ports|Port 4444/tcp|lauscht", changes[2].Signature);
        // A snapshot compared with itself gives no changes, even with its duplicate ssh.service
        // key.
        Assert.Empty(SnapshotDiff.Compare(current, current));
    }

    /// <summary>
    /// An empty risk text still marks a risk, so only null gives a plain entry, whatever the
    /// severity.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("", true)]
    [InlineData("Es ist keine Firewall aktiv.", true)]
    public void IsRisk_OnlyNullRiskTextIsAPlainEntry(string? riskText, bool risk)
        => Assert.Equal(risk, new IntegrityItem("c", "k", "v", Severity.High, riskText).IsRisk);
}
