using SecManager.Core.Compliance;
using SecManager.Core.Linux;
using Facts = SecManager.Core.Linux.LinuxCompliance.Facts;

namespace SecManager.Tests.Integrity;

/// <summary>LinuxCompliance.Evaluate per check, and the weighted score.</summary>
public sealed class ComplianceRulesTests
{
    private static readonly Facts Good = new(
        (true, "ufw"), true, (300, true), true, "no", "prohibit-password", ["alice", "root"],
        (0, 0), 3, true, (true, "AppArmor"), (true, true, "ClamAV"));

    [Fact]
    public void WellKeptMachinePassesEveryCheck()
        => Assert.All(LinuxCompliance.Catalog, d => Assert.Equal(CheckStatus.Pass, LinuxCompliance.Evaluate(d, Good, new()).Status));

    public static TheoryData<string, Facts, CheckStatus> Cases => new()
    {
        { "FW", Good with { Firewall = (null, "") }, CheckStatus.Unknown },
        { "FW", Good with { Firewall = (false, "") }, CheckStatus.Fail },
        { "DISK", Good with { Disk = null }, CheckStatus.Unknown },
        { "DISK", Good with { Disk = false }, CheckStatus.Fail },
        { "LOCK", Good with { Screen = (null, null) }, CheckStatus.Unknown },
        { "LOCK", Good with { Screen = (900, true) }, CheckStatus.Pass },
        { "LOCK", Good with { Screen = (901, true) }, CheckStatus.Fail },
        { "LOCK", Good with { Screen = (0, true) }, CheckStatus.Fail },
        { "LOCK", Good with { Screen = (300, false) }, CheckStatus.Fail },
        { "LOCK", Good with { Screen = (null, true) }, CheckStatus.Fail },
        { "SECBOOT", Good with { SecureBoot = null }, CheckStatus.Unknown },
        { "SSHPW", Good with { SshPw = null }, CheckStatus.Pass },
        { "SSHPW", Good with { SshPw = "yes" }, CheckStatus.Fail },
        { "SSHROOT", Good with { SshRoot = "yes" }, CheckStatus.Fail },
        { "SSHROOT", Good with { SshRoot = "no" }, CheckStatus.Pass },
        { "ADMINS", Good with { Admins = ["a", "b", "root"] }, CheckStatus.Pass },
        { "ADMINS", Good with { Admins = ["a", "b", "c", "root"] }, CheckStatus.Fail },
        { "UPDATE", Good with { Updates = (2, 0) }, CheckStatus.Pass },     // (Total, Security): only pending security updates fail
        { "UPDATE", Good with { Updates = (2, 1) }, CheckStatus.Fail },
        { "UPDATE", Good with { Updates = null, PatchAge = 45 }, CheckStatus.Pass },
        { "UPDATE", Good with { Updates = null, PatchAge = 46 }, CheckStatus.Fail },
        { "UPDATE", Good with { Updates = null, PatchAge = null }, CheckStatus.Unknown },
        { "AUTOUPD", Good with { AutoUpdates = false }, CheckStatus.Fail },
        { "MAC", Good with { Mac = (null, "") }, CheckStatus.Unknown },
        { "MAC", Good with { Mac = (false, "SELinux") }, CheckStatus.Fail },
        { "AV", Good with { Av = (true, false, "ClamAV") }, CheckStatus.Pass },
        { "AV", Good with { Av = (false, false, "ClamAV") }, CheckStatus.Fail },
        { "NEU", Good, CheckStatus.Unknown },
    };

    [Theory, MemberData(nameof(Cases))]
    public void Evaluate(string id, Facts facts, CheckStatus expected)
    {
        var def = LinuxCompliance.Catalog.FirstOrDefault(d => d.Id == id) ?? new CheckDef(id, id, "", 1, "");
        Assert.Equal(expected, LinuxCompliance.Evaluate(def, facts, new CompliancePolicy()).Status);
    }

    [Fact]
    public void Score_WeighsKnownResultsOnly()
    {
        CheckResult R(int weight, CheckStatus s) => new(new CheckDef("X", "X", "", weight, ""), s, "");
        var report = new ComplianceReport(DateTime.Now, "P",
            [R(3, CheckStatus.Pass), R(1, CheckStatus.Fail), R(2, CheckStatus.Unknown), R(3, CheckStatus.Skipped)]);
        Assert.Equal((75, 2, 1, 1), (report.Score, report.Known, report.Failed, report.UnknownCount));
        Assert.Equal(67, new ComplianceReport(DateTime.Now, "P", [R(2, CheckStatus.Pass), R(1, CheckStatus.Fail)]).Score);
        Assert.Equal(0, new ComplianceReport(DateTime.Now, "P", [R(2, CheckStatus.Unknown)]).Score);
    }
}
