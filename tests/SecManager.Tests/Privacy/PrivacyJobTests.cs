using System.IO.Compression;
using SecManager.Core.Files;
using SecManager.Core.Metadata;
using SecManager.Core.Pdf;
using SecManager.Core.Privacy;
using static SecManager.Tests.Privacy.PrivacyFiles;

namespace SecManager.Tests.Privacy;

/// <summary>Each job from its start on files made here: privacy scan, redaction, PDF tools,
/// metadata, file finder.</summary>
public sealed class PrivacyJobTests : IDisposable
{
    private const string Iban = "DE89 3704 0044 0532 0130 00";
    private readonly TempDir _t = new();
    public void Dispose() => _t.Dispose();

    [Fact]
    public void Scan_FindsEveryKindInTextOfficeAndPdf()
    {
        _t.Write("notes.txt", $"max@example.com\n{Iban}\n4111 1111 1111 1111\n+49 30 1234567\npassword: hunter22\n-----BEGIN RSA PRIVATE KEY-----\n");
        Zip(_t["brief.docx"], ("word/document.xml", WordBody("Hallo", "Konto " + Iban)));
        Zip(_t["liste.xlsx"], ("xl/sharedStrings.xml", $"<sst {S}><si><t>Name</t></si></sst>"),
            ("xl/comments1.xml", $"<comments {S}><commentList><comment ref=\"A1\"><text><r><t>Karte 4111 1111 1111 1111</t></r></text></comment></commentList></comments>"));
        Pdf(_t["akte.pdf"], ["Seite eins", "IBAN " + Iban], ["an max@example.com"]);
        _t.Write("bild.png", "max@example.com");

        var r = new PrivacyScanner().Scan([_t.Path]);

        string Kinds(string f) => string.Join(",", r.Findings.Where(x => x.File == _t[f]).Select(x => $"{x.Line}{x.Kind}"));
        Assert.Equal("1Email,2Iban,3CreditCard,4Phone,5Credential,6PrivateKey", Kinds("notes.txt"));
        Assert.Equal("2Iban", Kinds("brief.docx"));
        Assert.Equal("1CreditCard", Kinds("liste.xlsx"));
        Assert.Equal("1Iban,2Email", Kinds("akte.pdf"));
        Assert.Equal(4, r.FilesScanned);
        Assert.Empty(r.Skipped);
        var iban = r.Findings.First(x => x.Kind == FindingKind.Iban && x.File == _t["akte.pdf"]);
        Assert.Equal(("Seite 1", "DE89*********************00"), (iban.Where, iban.Preview));
        Assert.Equal("password = ****", r.Findings.Single(x => x.Kind == FindingKind.Credential).Preview);
    }

    [Fact]
    public void Redact_Pdf_RebuildsPagesWithHitsAsImages()
    {
        var input = Pdf(_t["akte.pdf"], "Max Muster", ["Seite eins", "IBAN " + Iban], ["Seite zwei ohne Daten"]);
        var spec = new RedactionSpec([], new HashSet<FindingKind> { FindingKind.Iban });
        Assert.Equal([("Seite 1", "DE8**********************00")], Redactor.Preview(input, spec));
        var renderer = new BoxRenderer();

        var rep = Redactor.Redact(input, null!, spec, renderer);

        Assert.Equal(_t["akte_geschwärzt.pdf"], rep.OutputPath);
        Assert.True(rep.Verified, string.Join("; ", rep.Residual));
        Assert.Equal((1, 1), (rep.Replacements, rep.PagesRasterized));
        // One box for each of the six words of the IBAN, right of the label "IBAN" and on line 2.
        Assert.Equal(6, renderer.Boxes.Count);
        Assert.All(renderer.Boxes, b => Assert.True(b.X > 75 && b.Y is > 60 and < 75, b.ToString()));
        using (var doc = UglyToad.PdfPig.PdfDocument.Open(rep.OutputPath))
        {
            var pages = doc.GetPages().ToList();
            Assert.Empty(pages[0].Letters);
            Assert.Single(pages[0].GetImages());
            Assert.Equal("Seite zwei ohne Daten", pages[1].Text);
        }
        Assert.DoesNotContain(MetadataService.Inspect(rep.OutputPath), m => m.Value.Contains("Muster"));
        Assert.Contains(TextExtractor.Extract(input), p => p.Text == "IBAN " + Iban);
    }

    [Fact]
    public void Redact_Office_BlanksHitsAcrossRunsAndCleansMetadata()
    {
        var input = Zip(_t["brief.docx"],
            ("word/document.xml", $"<w:document {W}><w:body><w:p><w:r><w:t>Konto DE89 3704 </w:t></w:r><w:r><w:t>0044 0532 0130 00 fertig</w:t></w:r></w:p></w:body></w:document>"),
            ("word/comments.xml", $"<w:comments {W}><w:comment><w:p><w:r><w:t>Frau Muster fragen</w:t></w:r></w:p></w:comment></w:comments>"),
            CoreProps("Max Muster", "Geheim"), AppProps("Firma GmbH"));

        var rep = Redactor.Redact(input, _t["out.docx"], new RedactionSpec(["muster"], new HashSet<FindingKind> { FindingKind.Iban }));

        Assert.True(rep.Verified, string.Join("; ", rep.Residual));
        Assert.Equal(2, rep.Replacements);
        Assert.Equal(["Frau ██████ fragen", "Konto " + new string('█', Iban.Length) + " fertig"],
            TextExtractor.Extract(rep.OutputPath).Select(p => p.Text));
        Assert.Empty(MetadataService.Inspect(rep.OutputPath));
        Assert.Contains(TextExtractor.Extract(input), p => p.Text == "Frau Muster fragen");
        Assert.Equal([input, _t["out.docx"]], Directory.GetFiles(_t.Path).Order());
    }

    [Fact]
    public void PdfTools_MergeSplitRotateCompressNeverOverwrite()
    {
        var svc = new PdfService();
        var a = Pdf(_t["a.pdf"], ["A1"], ["A2"], ["A3"]);
        var b = Pdf(_t["b.pdf"], ["B1"], ["B2"]);

        var merged = svc.Merge([a, b], a);
        Assert.Equal(_t["a (1).pdf"], merged);
        Assert.Equal(5, PdfService.GetPageCount(merged));
        Assert.Equal(3, PdfService.GetPageCount(a));

        var parts = svc.Split(merged, _t["teile"], ["1-2,4", "5"]);
        Assert.Equal([_t["teile/a (1)_1-2_4.pdf"], _t["teile/a (1)_5.pdf"]], parts);
        Assert.Equal(["A1", "A2", "B1"], TextExtractor.Extract(parts[0]).Select(p => p.Text));
        Assert.Equal(["B2"], TextExtractor.Extract(parts[1]).Select(p => p.Text));
        Assert.Equal(2, svc.Split(b, _t["teile"]).Count);

        var rotated = svc.Rotate(merged, _t["r.pdf"], -90, "2");
        using (var doc = UglyToad.PdfPig.PdfDocument.Open(rotated))
            Assert.Equal([0, 270, 0, 0, 0], doc.GetPages().Select(p => p.Rotation.Value));

        var c = svc.Compress(merged, merged);
        Assert.Equal(_t["a (1) (1).pdf"], c.OutputPath);
        Assert.Equal((new FileInfo(merged).Length, new FileInfo(c.OutputPath).Length), (c.OriginalBytes, c.NewBytes));
        Assert.Equal(5, PdfService.GetPageCount(c.OutputPath));
        // Five pages of lines whose content streams are written unfiltered.
        using (var raw = new PdfSharp.Pdf.PdfDocument())
        {
            raw.Options.CompressContentStreams = false;
            for (int p = 0; p < 5; p++)
                using (var g = PdfSharp.Drawing.XGraphics.FromPdfPage(raw.AddPage()))
                    for (int i = 0; i < 100; i++) g.DrawLine(PdfSharp.Drawing.XPens.Black, 10, 8 * i, 500, 8 * i);
            raw.Save(_t["raw.pdf"]);
        }
        var small = svc.Compress(_t["raw.pdf"], _t["klein.pdf"]);
        Assert.True(small.NewBytes < small.OriginalBytes, $"{small.OriginalBytes} -> {small.NewBytes}");
        Assert.Equal(_t["b (1).pdf"], PdfService.EnsureNew(b));
    }

    [Fact]
    public void Metadata_InspectAndCleanPdfAndOffice()
    {
        var pdf = Pdf(_t["akte.pdf"], "Max Muster", ["Inhalt"]);
        Assert.Contains(new MetaField("Autor", "Max Muster"), MetadataService.Inspect(pdf));
        Assert.Contains(new MetaField("Titel", "Akte"), MetadataService.Inspect(pdf));

        var (cleanPdf, left) = MetadataService.Clean(pdf);

        Assert.Equal(_t["akte_bereinigt.pdf"], cleanPdf);
        Assert.DoesNotContain(left, m => m.Name is "Autor" or "Titel");
        Assert.Equal("Inhalt", TextExtractor.Extract(cleanPdf).Single().Text);

        var docx = Zip(_t["brief.docx"], ("word/document.xml", WordBody("Inhalt")), CoreProps("Max Muster", "Geheim"), AppProps("Firma GmbH"),
            ("docProps/custom.xml", "<Properties><property name=\"Kunde\"/></Properties>"));
        Assert.Equal(["creator=Max Muster", "title=Geheim", "Company=Firma GmbH", "Benutzerdefinierte Eigenschaften=vorhanden"],
            MetadataService.Inspect(docx).Select(m => m.Name + "=" + m.Value));

        var (cleanDocx, rest) = MetadataService.Clean(docx, _t["sauber.docx"]);

        Assert.Empty(rest);
        Assert.Equal("Inhalt", TextExtractor.Extract(cleanDocx).Single().Text);
        using var zip = ZipFile.OpenRead(cleanDocx);
        Assert.Equal(["word/document.xml", "docProps/core.xml", "docProps/app.xml"], zip.Entries.Select(e => e.FullName));
    }

    [Fact]
    public void FileFinder_ByNameSizeDateAndContent()
    {
        var old = _t.Write("alt/Rechnung 2023.txt", "Betrag 12");
        File.SetLastWriteTime(old, new DateTime(2023, 5, 1));
        _t.Write("Rechnung 2024.txt", new string('x', 5000));
        Pdf(_t["bericht.pdf"], ["Vertrag mit Kunde Meier"]);
        Zip(_t["brief.docx"], ("word/document.xml", WordBody("Gruß an Meier")));
        _t.Write("kaputt.pdf", "kein pdf");
        var f = new FileFinder();
        List<string> Names(FileQuery q) => f.Search(q).Files.Select(x => x.Name).Order().ToList();

        Assert.Equal(["Rechnung 2023.txt", "Rechnung 2024.txt"], Names(new([_t.Path], "rechnung 20")));
        Assert.Equal(["Rechnung 2024.txt"], Names(new([_t.Path], "rechnung", MinBytes: 1000)));
        Assert.Equal(["Rechnung 2023.txt"], Names(new([_t.Path], ModifiedBefore: new DateTime(2024, 1, 1))));
        Assert.Equal(["bericht.pdf", "kaputt.pdf"], Names(new([_t.Path], Extensions: ["pdf"])));
        var r = f.Search(new([_t.Path], ContentText: "meier"));
        Assert.Equal(["bericht.pdf", "brief.docx"], r.Files.Select(x => x.Name).Order());
        Assert.Equal(1, r.ContentUnreadable);
        var capped = f.Search(new([_t["fehlt"], _t.Path], MaxResults: 2));
        Assert.Equal((2, true, 1), (capped.Files.Count, capped.Truncated, capped.InaccessibleFolders));
    }
}
