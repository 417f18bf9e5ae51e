/*
 * Checks pure parsers with fixed input and no network: enroll links and their pin, the Linux and
 * macOS posture parsers, the Windows key=value filter and the RDP file builder. Each test passes
 * text or bytes in and compares the return value. Apart from EnrollLink and RdpFile, the methods
 * under test are static members of UnixPosture and WindowsPosture.
 */
using SecManager.Core.Devices;

namespace SecManager.Tests.Agent;

/// <summary>Enroll links, the posture parsers and the RDP file.</summary>
public sealed class DeviceParsersTests
{
    /// <summary>
    /// Sixty-four lower-case hex characters, the length of a SHA-256 pin.
    /// </summary>
    private static readonly string Fp = string.Concat(Enumerable.Repeat("ab", 32));

    [Fact]
    public void EnrollLink_Valid_NormalisesPin()
    {
        // The pin is given as colon-separated lower-case pairs ("ab:ab:..."); the parsed link
        // holds it upper-case without colons, with the url unescaped and the code kept as given.
        var link = EnrollLink.Parse($"secdev://enroll?url={Uri.EscapeDataString("https://m:6889")}&fp={string.Join(':', Fp.Chunk(2).Select(c => new string(c)))}&code=AB-12");
        Assert.Equal(new EnrollLink("https://m:6889", Fp.ToUpperInvariant(), "AB-12"), link);
    }

    /// <summary>
    /// Each case breaks one rule: no text, another scheme, another host than enroll, a plain http
    /// url, a pin too short, or an empty code.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("https://enroll?url=https://m&fp={fp}&code=c")]
    [InlineData("secdev://other?url=https://m&fp={fp}&code=c")]
    [InlineData("secdev://enroll?url=http://m&fp={fp}&code=c")]
    [InlineData("secdev://enroll?url=https://m&fp=abcd&code=c")]
    [InlineData("secdev://enroll?url=https://m&fp={fp}&code=")]
    public void EnrollLink_Invalid_IsNull(string? text) => Assert.Null(EnrollLink.Parse(text?.Replace("{fp}", Fp)));

    [Fact]
    public void Apt_CountsInstallsAndSecurity()
    {
        // No apt output gives (-1, -1). In the sample only Inst lines count: two installs, one
        // from a security source, so (2, 1); the Conf line is skipped.
        Assert.Equal((-1, -1), UnixPosture.ParseApt(null));
        Assert.Equal((2, 1), UnixPosture.ParseApt("Conf x\nInst a [1] (2 Debian-Security:12/stable-security)\nInst b [1] (2 Debian:12/stable)\n"));
    }

    [Fact]
    public void Ssh_FirstDirectiveWins_CommentsSkipped()
    {
        // The commented line is skipped and the directive name matches in any case, so the first
        // file's "NO" wins as "no" and the second file's "yes" is never read.
        var files = new[] { "# PasswordAuthentication yes\n  passwordauthentication NO\n", "PasswordAuthentication yes\n" };
        Assert.Equal("no", UnixPosture.SshOption(files, "PasswordAuthentication"));
        // A file without the directive gives null.
        Assert.Null(UnixPosture.SshOption(new[] { "Port 22\n" }, "PasswordAuthentication"));
    }

    /// <summary>
    /// Only output that has a crypt line counts as encrypted; no output counts as not encrypted.
    /// </summary>
    [Theory]
    [InlineData("part\ncrypt\ndisk\n", true)]
    [InlineData("part\ndisk\n", false)]
    [InlineData(null, false)]
    public void CryptChain(string? lsblk, bool expected) => Assert.Equal(expected, UnixPosture.IsCryptChain(lsblk));

    [Fact]
    public void SecureBoot_NeedsAttributesAndDataByteOne()
    {
        // A five-byte value with a last byte of 1 counts as on and one with 0 as off; a single
        // byte counts as off.
        Assert.True(UnixPosture.SecureBootFromEfiVar(new byte[] { 6, 0, 0, 0, 1 }));
        Assert.False(UnixPosture.SecureBootFromEfiVar(new byte[] { 6, 0, 0, 0, 0 }));
        Assert.False(UnixPosture.SecureBootFromEfiVar(new byte[] { 1 }));
    }

    [Fact]
    public void PatchAge_FromNewestInstallOrUpgrade()
    {
        // Only install and upgrade lines count, so the later "status installed" line is skipped;
        // the newest is the upgrade on 2026-01-10, which is 5 days before 2026-01-15.
        var log = "2026-01-01 10:00:00 install a:amd64 <none> 1\n2026-01-20 09:00:00 status installed b\n2026-01-10 08:00:00 upgrade c:amd64 1 2\n";
        Assert.Equal(5, UnixPosture.PatchAgeDays(log, new DateTime(2026, 1, 15)));
        // A log with no install or upgrade line gives null.
        Assert.Null(UnixPosture.PatchAgeDays("nothing here\n", DateTime.Now));
    }

    [Fact]
    public void MacParsers()
    {
        Assert.True(UnixPosture.FileVaultOn("FileVault is On."));
        Assert.False(UnixPosture.FileVaultOn("FileVault is Off."));
        Assert.True(UnixPosture.FirewallOn("Firewall is enabled. (State = 1)"));
        Assert.False(UnixPosture.FirewallOn("Firewall is disabled. (State = 0)"));
        // One update marked Recommended: YES gives (1, true); no output gives (-1, false).
        Assert.Equal((1, true), UnixPosture.ParseSoftwareUpdate("Software Update found:\n* Label: macOS 15.1\n\tTitle: x, Recommended: YES\n"));
        Assert.Equal((-1, false), UnixPosture.ParseSoftwareUpdate(null));
        Assert.True(UnixPosture.SecureBootMac("Secure Boot: Full Security"));
        Assert.False(UnixPosture.SecureBootMac("Secure Boot: No Security"));
    }

    [Fact]
    public void WindowsLines_KeepOnlyKeyEqualsBoolOrNumber()
    {
        // Only key=value pairs whose value is a boolean or a number are kept, trimmed; "maybe", a
        // line without "=" and an empty key are dropped.
        var r = WindowsPosture.ParseLines(new[] { "firewall=true", " patchAgeDays=12 ", "tpm=maybe", "Warnung: x", "=true" });
        Assert.Equal(new Dictionary<string, string> { ["firewall"] = "true", ["patchAgeDays"] = "12" }, r);
    }

    [Fact]
    public void Rdp_BuildsFileWithoutRedirections()
    {
        // Host and port are trimmed; lines end in CRLF, clipboard redirection is off, screen mode
        // 1 is used when not full screen, and no password line is written.
        var (content, error) = RdpFile.Build(" srv01.example.lan:3390 ", "admin.local", fullScreen: false);
        Assert.Null(error);
        Assert.StartsWith("full address:s:srv01.example.lan:3390\r\nusername:s:admin.local\r\n", content);
        Assert.Contains("redirectclipboard:i:0\r\n", content);
        Assert.Contains("screen mode id:i:1\r\n", content);
        Assert.DoesNotContain("password", content);
    }

    [Theory]
    [InlineData("bad host", null)]
    [InlineData("srv:70000", null)]
    [InlineData("srv", "no spaces")]
    public void Rdp_RefusesBadInput(string host, string? user)
    {
        var (content, error) = RdpFile.Build(host, user);
        Assert.Null(content);
        Assert.NotNull(error);
    }
}
