using SecManager.Core.Compliance;
using SecManager.Core.Events;

namespace SecManager.Tests.Integrity;

/// <summary>A compliance run with its two reports, and what it writes to the event log.</summary>
public sealed class ComplianceServiceTests
{
    [Fact]
    public void RunOnThisMachine_GivesEveryCheckAndBothReports()
    {
        using var t = new TempDir();
        var policy = CompliancePolicy.Load(t.Write("policy.json", """{ "Name": "Streng", "DisabledChecks": ["AV"] }"""));
        var svc = new ComplianceService();
        var r = svc.Run(policy);

        Assert.Same(r, svc.LastReport);
        Assert.Equal(ComplianceService.Catalog.Select(d => d.Id), r.Results.Select(x => x.Def.Id));
        Assert.Equal(CheckStatus.Skipped, r.Results.Single(x => x.Def.Id == "AV").Status);
        Assert.All(r.Results, x => Assert.NotEmpty(x.Detail));

        var html = ComplianceService.ToHtml(r, "pc-01");
        Assert.Contains($">{r.Score} %</div>", html);
        Assert.Equal(r.Results.Count, html.Split("<tr><td class=\"").Length - 1);
        Assert.Contains("Richtlinie: Streng", html);
        var csv = ComplianceService.ToCsv(r, "pc-01").Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(r.Results.Count + 1, csv.Length);
        Assert.All(csv.Skip(1), l => Assert.StartsWith("\"pc-01\";", l));
    }

    private static readonly CheckDef Disk = new("DISK", "Laufwerk <verschlüsselt>", "Daten", 3, "LUKS \"wählen\"");
    private static readonly CheckDef Av = new("AV", "Virenscanner", "Schutz", 1, "ClamAV installieren");

    [Fact]
    public void Reports_EncodeText_RemedyOnlyForFailures()
    {
        var r = new ComplianceReport(new DateTime(2026, 12, 14, 9, 30, 0), "P;1",
            [new(Disk, CheckStatus.Fail, "Nicht verschlüsselt."), new(Av, CheckStatus.Pass, "ClamAV läuft.")]);
        var html = ComplianceService.ToHtml(r, "<pc>");
        Assert.Contains("&lt;pc&gt;", html);
        Assert.Contains("<td class=\"Fail\">Nicht erfüllt</td><td>Laufwerk &lt;verschl&#252;sselt&gt;</td>", html);
        Assert.Contains("background:#DC2626\">25 %", html);
        Assert.Equal(
            "Gerät;Zeit;Richtlinie;Prüfung;Kategorie;Status;Ergebnis;Empfehlung\r\n" +
            "\"pc\";\"2026-12-14T09:30:00\";\"P;1\";\"Laufwerk <verschlüsselt>\";\"Daten\";\"Fail\";\"Nicht verschlüsselt.\";\"LUKS \"\"wählen\"\"\"\r\n" +
            "\"pc\";\"2026-12-14T09:30:00\";\"P;1\";\"Virenscanner\";\"Schutz\";\"Pass\";\"ClamAV läuft.\";\"\"\r\n",
            ComplianceService.ToCsv(r, "pc"));
    }

    [Fact]
    public void Log_WritesEachNewFailureOnce_WeightThreeAsWarning()
    {
        using var t = new TempDir();
        var log = new EventLog(t["events.jsonl"]);
        var svc = new ComplianceService();
        ComplianceReport Report(string diskDetail, CheckStatus av) => new(DateTime.Now, "P",
            [new(Disk, CheckStatus.Fail, diskDetail), new(Av, av, "")]);

        svc.Log(Report("Nicht verschlüsselt.", CheckStatus.Fail), log);
        svc.Log(Report("Nicht verschlüsselt.", CheckStatus.Fail), log);
        Assert.Equal([(EventLevel.Warning, "Nicht erfüllt: Laufwerk <verschlüsselt>"), (EventLevel.Info, "Nicht erfüllt: Virenscanner")],
            log.Recent().Where(e => e.Message.StartsWith("Nicht erfüllt")).Reverse().Select(e => (e.Level, e.Message)));
        Assert.Equal("Compliance-Prüfung „P“: 0 % (2 nicht erfüllt, 0 nicht ermittelbar)", log.Recent()[0].Message);

        // fixed, then failing again: logged anew; a changed detail counts as a new failure
        svc.Log(Report("Nicht verschlüsselt.", CheckStatus.Pass), log);
        svc.Log(Report("Nicht lesbar verschlüsselt.", CheckStatus.Fail), log);
        Assert.Equal(["Laufwerk <verschlüsselt>", "Virenscanner"],
            log.Recent(3).Skip(1).Select(e => e.Message["Nicht erfüllt: ".Length..]).Reverse());
    }
}
