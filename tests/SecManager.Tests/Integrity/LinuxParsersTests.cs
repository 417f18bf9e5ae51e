using SecManager.Core.Linux;

namespace SecManager.Tests.Integrity;

/// <summary>The Linux parsers, fed fixed command output and files.</summary>
public sealed class LinuxParsersTests
{
    [Fact]
    public void Passwd_LoginAccountsOnly()
    {
        var entries = LinuxParsers.ParsePasswd("""
            root:x:0:0:root:/root:/bin/bash
            # kommentar
            daemon:x:1:1:daemon:/usr/sbin:/usr/sbin/nologin
            alice:x:1000:1000:Alice:/home/alice:/bin/zsh
            svc:x:1001:1001::/srv:/bin/false
            nobody:x:65534:65534::/nonexistent:/bin/sh
            broken:x:abc:1::/:/bin/sh
            short:x:1002
            """);
        Assert.Equal(["root", "daemon", "alice", "svc", "nobody"], entries.Select(e => e.Name));
        Assert.Equal(["root", "alice"], entries.Where(LinuxParsers.IsLoginAccount).Select(e => e.Name));
        Assert.Equal("/bin/zsh", entries[2].Shell);
    }

    [Fact]
    public void Groups_AdminMembersAreSudoWheelAdminPlusRoot()
    {
        var groups = LinuxParsers.ParseGroups("""
            root:x:0:
            sudo:x:27:alice, bob
            wheel:x:10:bob,carol
            users:x:100:dave
            admin:x
            """);
        Assert.Empty(groups["root"]);
        Assert.False(groups.ContainsKey("admin"));
        Assert.Equal(["alice", "bob", "carol", "root"], LinuxParsers.AdminMembers(groups));
    }

    [Fact]
    public void Ss_ReachableListenersWithProcess_LoopbackDropped()
    {
        var listeners = LinuxParsers.ParseSs("""
            tcp   LISTEN 0 128        0.0.0.0:22      0.0.0.0:*   users:(("sshd",pid=712,fd=3))
            tcp   LISTEN 0 128           [::]:22         [::]:*   users:(("sshd",pid=712,fd=4))
            tcp   LISTEN 0 4096     127.0.0.1:631     0.0.0.0:*   users:(("cupsd",pid=9,fd=7))
            tcp   LISTEN 0 4096         [::1]:5432       [::]:*
            tcp   LISTEN 0 4096   127.0.0.53%lo:53    0.0.0.0:*
            udp   UNCONN 0 0     192.168.1.5:5353    0.0.0.0:*
            tcp   LISTEN 0 5          0.0.0.0:*       0.0.0.0:*
            Netid State Recv-Q Send-Q Local Peer
            """);
        Assert.Equal([("tcp", 22, "sshd"), ("udp", 5353, "")], listeners.Select(l => (l.Proto, l.Port, l.Process)));
        Assert.Equal("0.0.0.0", listeners[0].Address);
    }

    [Theory]
    [InlineData("uint32 300", 300)]
    [InlineData("5", 5)]
    [InlineData("-1", -1)]
    [InlineData("No such key “idle-delay”", null)]
    [InlineData(null, null)]
    public void GsettingsInt(string? text, int? value) => Assert.Equal(value, LinuxParsers.ParseGsettingsInt(text!));

    [Theory]
    [InlineData("true\n", true)]
    [InlineData("false", false)]
    [InlineData("No such schema", null)]
    public void GsettingsBool(string text, bool? value) => Assert.Equal(value, LinuxParsers.ParseGsettingsBool(text));

    [Fact]
    public void UnitFilesPackagesAndCron()
    {
        Assert.Equal(["ssh.service", "cron.service"],
            LinuxParsers.ParseUnitFiles("ssh.service   enabled enabled\n\ncron.service enabled enabled\n2 unit files listed.\n"));
        Assert.Equal([("bash", "5.2-1"), ("curl", "8.5.0")],
            LinuxParsers.ParsePackages("bash\t5.2-1\ncurl\t8.5.0 \nohne-version\n\t1.0\n"));
        Assert.Equal(["17 * * * * root cd / && run-parts --report /etc/cron.hourly", "@reboot /home/a/x.sh"],
            LinuxParsers.ParseCron("SHELL=/bin/sh\nPATH = /usr/bin\n# m h dom mon dow\n17 *\t* * *  root cd / && run-parts --report /etc/cron.hourly\n\n  @reboot /home/a/x.sh\n"));
    }

    [Theory]
    [InlineData("no:Nachbar:WPA2\nyes:Heim:WPA2 WPA3\n", 0, "WLAN mit WPA2 WPA3.")]
    [InlineData("ja:Cafe:\n", 2, "WLAN ist offen (unverschlüsselt).")]
    [InlineData("yes:Alt:WEP\n", 2, "WLAN mit WEP ist unsicher.")]
    [InlineData("yes:Alt:WPA1\n", 1, "WLAN mit veraltetem Verfahren: WPA1.")]
    [InlineData("no:Nachbar:WPA2\n", 0, "Kabelgebunden oder kein WLAN aktiv.")]
    [InlineData(null, 0, "Kabelgebunden oder kein WLAN aktiv.")]
    public void Wifi_ActiveNetworkRated(string? nmcli, int severity, string message)
        => Assert.Equal((severity, message), LinuxParsers.RateWifi(LinuxParsers.ParseActiveWifiSecurity(nmcli!)));
}
