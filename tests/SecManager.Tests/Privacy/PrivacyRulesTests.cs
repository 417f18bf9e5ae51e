using SecManager.Core.Pdf;
using SecManager.Core.Privacy;
using static SecManager.Tests.Privacy.PrivacyFiles;

namespace SecManager.Tests.Privacy;

/// <summary>The rules the privacy jobs rest on: check digits, the patterns, page ranges, the parts of
/// Office files that are read, pages without a text layer, redaction's checks.</summary>
public sealed class PrivacyRulesTests : IDisposable
{
    private readonly TempDir _t = new();
    public void Dispose() => _t.Dispose();

    [Theory]
    [InlineData("DE89 3704 0044 0532 0130 00", true)]
    [InlineData("GB82WEST12345698765432", true)]
    [InlineData("DE88 3704 0044 0532 0130 00", false)]
    [InlineData("DE89 3704 0044", false)]
    public void Iban_Mod97(string iban, bool valid) => Assert.Equal(valid, PrivacyScanner.IsValidIban(iban));

    [Theory]
    [InlineData("4111 1111 1111 1111", true)]
    [InlineData("5500-0000-0000-0004", true)]
    [InlineData("4111 1111 1111 1112", false)]
    [InlineData("0000 0000 0000 0000", false)]
    [InlineData("4111 1111 1111", false)]
    public void Card_Luhn(string card, bool valid) => Assert.Equal(valid, PrivacyScanner.IsValidCard(card));

    [Theory]
    [InlineData("Mail an max.muster@example.co.uk bitte", "Email")]
    [InlineData("max at example dot com", "")]
    [InlineData("IBAN DE89 3704 0044 0532 0130 00", "Iban")]
    [InlineData("IBAN DE88 3704 0044 0532 0130 00", "")]
    [InlineData("Pos. 3 +49 30 12345678", "Phone")]
    [InlineData("Raum 4 030 1234567", "Phone")]
    [InlineData("Karte 5500 0000 0000 0004", "CreditCard")]
    [InlineData("Karte 4111 1111 1111 1112", "")]
    [InlineData("Tel. 030 1234567", "Phone")]
    [InlineData("Tel. 0049 30/1234567", "Phone")]
    [InlineData("Bestellnummer 1030 1234567", "")]
    [InlineData("Kennwort = geheim123", "Credential")]
    [InlineData("password: abc", "")]
    [InlineData("-----BEGIN OPENSSH PRIVATE KEY-----", "PrivateKey")]
    [InlineData("-----BEGIN PUBLIC KEY-----", "")]
    public void Patterns_HitsAndNonHits(string line, string kinds) =>
        Assert.Equal(kinds, string.Join(",", PrivacyScanner.ScanLine("f", 1, line).Select(f => f.Kind)));

    [Theory]
    [InlineData("1-3,5", 6, new[] { 0, 1, 2, 4 })]
    [InlineData(" -2 , 5- ", 6, new[] { 0, 1, 4, 5 })]
    [InlineData("2-4,3", 6, new[] { 1, 2, 3, 2 })]
    public void PageRange_Parses(string spec, int count, int[] pages) => Assert.Equal(pages, PageRange.Parse(spec, count));

    [Theory]
    [InlineData("")]
    [InlineData("0")]
    [InlineData("7")]
    [InlineData("4-2")]
    [InlineData("1-x")]
    public void PageRange_RefusesBadRanges(string spec) => Assert.Throws<FormatException>(() => PageRange.Parse(spec, 6));

    [Theory]
    [InlineData(".docx", "Dokument:body|Endnoten:end|Fußnoten:foot|Fußzeile:footer|Kommentare:comment|Kopfzeile:header")]
    [InlineData(".xlsx", "Kommentare:note|Tabellenblatt 1:inline|Tabellentexte:shared")]
    [InlineData(".pptx", "Folie 1:slide|Kommentare:classic|Notizen 1:notes")]
    public void Office_ReadsTheTextParts(string ext, string expected)
    {
        string P(string x) => $"<w:p {W}><w:r><w:t>{x}</w:t></w:r></w:p>";
        var parts = ext switch
        {
            ".docx" => new[] { ("word/document.xml", WordBody("body")), ("word/header1.xml", $"<w:hdr {W}>{P("header")}</w:hdr>"),
                ("word/footer1.xml", $"<w:ftr {W}>{P("footer")}</w:ftr>"), ("word/footnotes.xml", $"<w:footnotes {W}>{P("foot")}</w:footnotes>"),
                ("word/endnotes.xml", $"<w:endnotes {W}>{P("end")}</w:endnotes>"), ("word/comments.xml", $"<w:comments {W}>{P("comment")}</w:comments>"),
                ("word/settings.xml", $"<w:settings {W}>{P("settings")}</w:settings>"), CoreProps("author", "title") },
            ".xlsx" => [("xl/sharedStrings.xml", $"<sst {S}><si><r><t>sha</t></r><r><t>red</t></r></si></sst>"),
                ("xl/worksheets/sheet1.xml", $"<worksheet {S}><sheetData><row><c t=\"inlineStr\"><is><t>inline</t></is></c></row></sheetData></worksheet>"),
                ("xl/comments1.xml", $"<comments {S}><commentList><comment ref=\"A1\"><text><t>note</t></text></comment></commentList></comments>"),
                ("xl/styles.xml", $"<styleSheet {S}><si><t>style</t></si></styleSheet>")],
            _ => [("ppt/slides/slide1.xml", "<p:sld xmlns:p=\"p\" xmlns:a=\"a\"><a:p><a:r><a:t>slide</a:t></a:r></a:p></p:sld>"),
                ("ppt/notesSlides/notesSlide1.xml", "<p:notes xmlns:p=\"p\" xmlns:a=\"a\"><a:p><a:r><a:t>notes</a:t></a:r></a:p></p:notes>"),
                ("ppt/comments/comment1.xml", "<p:cmLst xmlns:p=\"p\"><p:cm><p:pos x=\"1\" y=\"1\"/><p:text>classic</p:text></p:cm></p:cmLst>"),
                ("ppt/slideLayouts/slideLayout1.xml", "<p:sldLayout xmlns:p=\"p\" xmlns:a=\"a\"><a:p><a:r><a:t>layout</a:t></a:r></a:p></p:sldLayout>")],
        };
        var file = Zip(_t["f" + ext], parts);
        Assert.Equal(expected, string.Join("|", TextExtractor.Extract(file).Select(p => p.Where + ":" + p.Text).Order(StringComparer.Ordinal)));
    }

    [Fact]
    public void Redact_ClassicPowerPointComment_IsBlanked()
    {
        var file = Zip(_t["f.pptx"], ("ppt/comments/comment1.xml", "<p:cmLst xmlns:p=\"p\"><p:cm><p:text>Ruf an: 030 1234567</p:text></p:cm></p:cmLst>"));
        var rep = Redactor.Redact(file, _t["o.pptx"], new RedactionSpec([], new HashSet<FindingKind> { FindingKind.Phone }));
        Assert.True(rep.Verified);
        Assert.Equal("Ruf an: ███████████", TextExtractor.Extract(rep.OutputPath).Single().Text);
    }

    [Fact]
    public void PageWithoutTextLayer_IsSkippedWithoutOcrAndReadWithIt()
    {
        var pdf = Pdf(_t["scan.pdf"], [[]]);
        var plain = new PrivacyScanner().Scan([pdf]);
        Assert.Empty(plain.Findings);
        Assert.Contains("Texterkennung ist aus", Assert.Single(plain.Skipped));

        // The recognizer mixed up 1 and l inside the number; the normalisation turns them back.
        var ocr = new WordsOcr(pdf, 0, new("Karte", 50, 60, 30, 12, 1), new("4111", 85, 60, 25, 12, 1),
            new("1lll", 115, 60, 25, 12, 1), new("1111", 145, 60, 25, 12, 1), new("1lI1", 175, 60, 25, 12, 1));
        var f = Assert.Single(new PrivacyScanner { Ocr = ocr }.Scan([pdf]).Findings);
        Assert.Equal((FindingKind.CreditCard, "Seite 1 (Texterkennung)"), (f.Kind, f.Where));
        // The same holds for an IBAN's check digits.
        Assert.Equal("IBAN DE11 3704 0044 0532 0130 46", OcrText.Normalize("IBAN DEl1 3704 0044 0532 0130 46"));

        // Redaction places its boxes where the recognizer saw the words, in points from the top left.
        var renderer = new BoxRenderer();
        var rep = Redactor.Redact(pdf, _t["out.pdf"], new RedactionSpec([], new HashSet<FindingKind> { FindingKind.CreditCard }), renderer, ocr: ocr);
        Assert.True(rep.Verified);
        Assert.Equal([83.5, 113.5, 143.5, 173.5], renderer.Boxes.Select(b => b.X));
        Assert.All(renderer.Boxes, b => Assert.Equal(58.2, b.Y, 6));
    }

    [Fact]
    public void Redact_ReportsValuesLeftOutsideTheText()
    {
        const string iban = "DE89370400440532013000";
        var file = Zip(_t["f.docx"], ("word/document.xml", WordBody("Konto " + iban)),
            ("word/_rels/document.xml.rels", $"<Relationships><Relationship Target=\"https://bank.example/{iban}\"/></Relationships>"));
        var rep = Redactor.Redact(file, _t["o.docx"], new RedactionSpec([], new HashSet<FindingKind> { FindingKind.Iban }));
        Assert.False(rep.Verified);
        Assert.StartsWith("word/_rels/document.xml.rels: ", Assert.Single(rep.Residual));
    }

    [Fact]
    public void Redact_RefusesWhatItCannotDo_AndLeavesNoFile()
    {
        var pdf = Pdf(_t["a.pdf"], ["nichts hier"]);
        var any = new RedactionSpec(["geheim"], new HashSet<FindingKind>());
        Assert.Throws<ArgumentException>(() => Redactor.Redact(pdf, _t["o.pdf"], new RedactionSpec([" "], new HashSet<FindingKind>()), new BoxRenderer()));
        Assert.Contains("Seitenwiedergabe", Assert.Throws<InvalidOperationException>(() => Redactor.Redact(pdf, _t["o.pdf"], any)).Message);
        Assert.Contains("Keine Treffer", Assert.Throws<InvalidOperationException>(() => Redactor.Redact(pdf, _t["o.pdf"], any, new BoxRenderer())).Message);
        Assert.Throws<NotSupportedException>(() => Redactor.Redact(_t.Write("a.txt", "geheim"), _t["o.txt"], any));
        Assert.Equal([_t["a.pdf"], _t["a.txt"]], Directory.GetFiles(_t.Path).Order());
    }
}
