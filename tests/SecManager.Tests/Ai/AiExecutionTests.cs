/*
 * Covers the AI response side: ResponseExecutor's guards, the hash-chained audit log, sealed
 * service accounts and the telemetry rules. Each guard case builds an action, decision, approver
 * and observed events so that one guard trips, then checks the result message, that the file is
 * still there, and that one audit entry was written. The audit test changes its file line by line
 * and reads what Verify returns. The sealing test opens the sealed text with its own PBKDF2 and
 * AES-GCM code, so the stored format is checked and not only a round trip.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SecManager.Core.Ai;
using SecManager.Core.Events;

namespace SecManager.Tests.Ai;

/// <summary>The executor's guards, the hash-chained audit log, sealed accounts and the telemetry rules.</summary>
public sealed class AiExecutionTests : IDisposable
{
    private readonly TempDir _t = new();
    public void Dispose() => _t.Dispose();

    /// <summary>
    /// One case per guard, plus Scan as the allowed path.
    /// </summary>
    public enum Guard { KillSwitch, Deny, ShowOnly, NotAllowlisted, NoApprover, Relative, ShortName, Root, NotObserved, Missing, Scan }

    [Theory]
    [InlineData(Guard.KillSwitch, false, "Notaus ist aktiv.")]
    [InlineData(Guard.Deny, false, "Die Policy erlaubt keine Ausführung.")]
    [InlineData(Guard.ShowOnly, false, "Die Policy erlaubt keine Ausführung.")]
    [InlineData(Guard.NotAllowlisted, false, "Maßnahmentyp wird hier nicht unterstützt.")]
    [InlineData(Guard.NoApprover, false, "Keine freigebende Person angegeben.")]
    [InlineData(Guard.Relative, false, "Ziel ist kein vollständiger Pfad.")]
    [InlineData(Guard.ShortName, false, "Ziel liegt in einem geschützten Bereich.")]
    [InlineData(Guard.Root, false, "Ziel liegt in einem geschützten Bereich.")]
    [InlineData(Guard.NotObserved, false, "Ziel kommt in den beobachteten Ereignissen nicht vor.")]
    [InlineData(Guard.Missing, false, "Datei existiert nicht.")]
    [InlineData(Guard.Scan, true, "geprüft: x.exe")]
    public void Executor_GuardsEveryAction(Guard g, bool ok, string message)
    {
        var file = _t.Write("x.exe", "MZ");
        var settings = new AiSettings { KillSwitch = g == Guard.KillSwitch };
        var audit = new AiAuditLog(_t["audit.jsonl"]);
        // The delegate stands for the file scanner: it returns "geprüft: " plus the file name,
        // which the Scan case expects as its message.
        var ex = new ResponseExecutor(() => settings, _t["q"], audit, p => "geprüft: " + Path.GetFileName(p));
        // Only Relative, ShortName, Root and Missing change the target; all other cases use the
        // real file.
        var target = g switch
        {
            Guard.Relative => "x.exe", Guard.ShortName => _t["PROGRA~1/x.exe"], Guard.Root => "/",
            Guard.Missing => _t["weg.exe"], _ => file,
        };
        var type = g switch { Guard.NotAllowlisted => ActionType.BlockUsb, Guard.Scan => ActionType.ScanFile, _ => ActionType.QuarantineFile };
        var decision = g switch { Guard.Deny => Decision.Deny, Guard.ShowOnly => Decision.ShowOnly, _ => Decision.UserConfirm };
        // The observed events mention the target, except for NotObserved.
        var observed = g == Guard.NotObserved ? ["anderer Text"] : new[] { "Fund in " + target };

        // The third argument is false for a real run (true gives the "Testlauf" dry-run message
        // below); NoApprover passes an approver made only of a space.
        var r = ex.Execute(new(type, target, "r"), decision, false, g == Guard.NoApprover ? " " : "admin", observed);

        Assert.Equal((ok, message), (r.Ok, r.Message));
        // The file must survive every case, including the allowed scan.
        Assert.True(File.Exists(file));
        var entry = Assert.Single(audit.ReadAll());
        // A run that goes through is logged as "execute", a refused one as "attempt".
        Assert.Equal(ok ? "execute" : "attempt", entry.Kind);
    }

    [Fact]
    public void Executor_EndsTheProcessRunningTheNamedFile()
    {
        var exe = _t["sleeper"];
        // A copy of sleep under a temp name makes the process's executable path equal the target.
        File.Copy("/bin/sleep", exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var p = Process.Start(exe, "30");
        var ex = new ResponseExecutor(() => new AiSettings(), _t["q"]);
        var act = new ProposedAction(ActionType.TerminateProcess, exe, "r");

        // The dry run only counts the one matching process; the real run must end it within five
        // seconds.
        Assert.Equal("Testlauf: 1 Prozess(e) würden beendet.", ex.Execute(act, Decision.UserConfirm, true, "admin", [exe]).Message);
        Assert.True(ex.Execute(act, Decision.UserConfirm, false, "admin", [exe]).Ok);
        Assert.True(p.WaitForExit(5000));
    }

    [Fact]
    public void AuditLog_VerifyFindsTamperedMissingAndCorruptLines_PurgeAndExport()
    {
        var now = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);
        // The clock is injected, so entries get fixed times: the first on 2026-03-01, the other
        // two ten days later.
        var log = new AiAuditLog(_t["audit.jsonl"], () => now);
        log.Append("analysis", new { n = 1 });
        now = now.AddDays(10);
        log.Append("finding", new { n = 2 });
        log.Append("reject", new { n = 3 });
        Assert.Null(log.Verify());
        var lines = File.ReadAllLines(log.Path);

        // Rewrites the log with the given lines and returns what Verify reports: null when intact,
        // else a number for the damaged file.
        long? With(params string[] l) { File.WriteAllLines(log.Path, l); return log.Verify(); }
        var forged = JsonSerializer.Serialize(JsonSerializer.Deserialize<AuditEntry>(lines[1])! with { Data = """{"n":9}""" });
        Assert.Equal(2, With(lines[0], forged, lines[2]));
        Assert.Equal(3, With(lines[0], lines[2]));
        Assert.Equal(2, With(lines[0], "kaputt", lines[2]));

        With(lines);
        // At the clock's time of 2026-03-11, Purge(7) removes the one entry older than seven days
        // and the rest must still verify; Export gives tab-separated number, UTC time, kind and
        // data.
        Assert.Equal(1, log.Purge(7));
        Assert.Null(log.Verify());
        Assert.Equal($"2\t2026-03-11 08:00:00Z\tfinding\t{{\"n\":2}}{Environment.NewLine}3\t2026-03-11 08:00:00Z\treject\t{{\"n\":3}}", log.Export());
    }

    [Fact]
    public void SealedAccounts_SealOpensOnlyWithThePassphrase()
    {
        ServiceAccount[] accounts = [new("backup", "svc-backup", "Pa55-wort!"), new("siem", "svc-siem", "x")];
        var sealedText = SealedAccounts.Seal(accounts, "lange Passphrase 1");
        var o = JsonDocument.Parse(sealedText).RootElement;
        byte[] B(string n) => Convert.FromBase64String(o.GetProperty(n).GetString()!);
        byte[] Open(string pass)
        {
            // Opening by hand: PBKDF2-SHA256 over the stored salt and iterations gives a 32-byte
            // key, and AES-GCM with a 16-byte tag uses SealedAccounts.Format as associated data.
            var key = Rfc2898DeriveBytes.Pbkdf2(pass, B("salt"), o.GetProperty("iterations").GetInt32(), HashAlgorithmName.SHA256, 32);
            var plain = new byte[B("ciphertext").Length];
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(B("nonce"), B("ciphertext"), B("tag"), plain, Encoding.ASCII.GetBytes(SealedAccounts.Format));
            return plain;
        }

        Assert.DoesNotContain("Pa55", sealedText);
        Assert.Equal(accounts, JsonSerializer.Deserialize<ServiceAccount[]>(Open("lange Passphrase 1")));
        // A wrong passphrase fails the GCM tag check and throws a CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => Open("lange Passphrase 2"));
        // Sealing the same accounts twice gives different text; a short passphrase is refused, and
        // a missing file describes no accounts.
        Assert.NotEqual(sealedText, SealedAccounts.Seal(accounts, "lange Passphrase 1"));
        Assert.Throws<ArgumentException>(() => SealedAccounts.Seal(accounts, "zu kurz"));
        Assert.Empty(SealedAccounts.Describe(_t["fehlt.bin"]));
    }

    [Theory]
    [InlineData("Microsoft-Windows-Windows Defender/Operational", 1116, "Trojan gefunden", EventLevel.Critical)]
    [InlineData("Microsoft-Windows-PowerShell/Operational", 4104, "powershell -enc SQBFAFgA", EventLevel.Warning)]
    [InlineData("Microsoft-Windows-PowerShell/Operational", 4104, "Get-Date", null)]
    [InlineData("System", 7045, @"Dienst C:\Users\Public\a.exe", EventLevel.Critical)]
    [InlineData("System", 7045, @"Dienst C:\Program Files\a.exe", EventLevel.Warning)]
    [InlineData("Microsoft-Windows-TaskScheduler/Operational", 106, "Aufgabe", EventLevel.Info)]
    public void Telemetry_ParsesLinesAndRatesThem(string log, int id, string message, EventLevel? expected)
    {
        // A record line is "id|UTC time|message"; null as expected means the rules raise no event.
        var r = TelemetryCollector.Parse(log, $"{id}|2026-03-01T08:00:00.0000000Z|{message}")!;
        var e = TelemetryRules.Evaluate([r]).SingleOrDefault();

        Assert.Equal(expected, e?.Level);
        if (e is null) return;
        Assert.Equal(TelemetryRules.Source, e.Source);
        // Evaluating the same record twice gives the same event id.
        Assert.Equal(e.EventId, TelemetryRules.Evaluate([r]).Single().EventId);   // same record, same id
        // A line not in that form parses to null.
        Assert.Null(TelemetryCollector.Parse(log, "Fehler: kein Zugriff"));
    }
}
