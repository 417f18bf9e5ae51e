using System.IO.Compression;
using System.Text;
using SecManager.Core.Privacy;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace SecManager.Tests.Privacy;

/// <summary>Documents made by hand for the privacy tests: Office files zipped from minimal XML, PDFs
/// written with PdfPig's builder and its standard Helvetica.</summary>
public static class PrivacyFiles
{
    public const string W = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
    public const string S = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";

    public static string Zip(string path, params (string Name, string Xml)[] parts)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, xml) in parts)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xml);
        }
        return path;
    }

    public static string WordBody(params string[] paragraphs) =>
        $"<w:document {W}><w:body>" + string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t>{p}</w:t></w:r></w:p>")) + "</w:body></w:document>";

    public static (string, string) CoreProps(string author, string title) => ("docProps/core.xml",
        "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">"
        + $"<dc:creator>{author}</dc:creator><dc:title>{title}</dc:title></cp:coreProperties>");

    public static (string, string) AppProps(string company) => ("docProps/app.xml",
        $"<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\"><Company>{company}</Company></Properties>");

    /// <summary>A PDF with one page per entry, each line of a page 20 points below the last; an empty
    /// page has no text layer, as a scanned page.</summary>
    public static string Pdf(string path, params string[][] pages) => Pdf(path, null, pages);

    public static string Pdf(string path, string? author, params string[][] pages)
    {
        var b = new PdfDocumentBuilder();
        if (author != null) { b.DocumentInformation.Author = author; b.DocumentInformation.Title = "Akte"; }
        var font = b.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var lines in pages)
        {
            var page = b.AddPage(PageSize.A4);
            for (int i = 0; i < lines.Length; i++)
                page.AddText(lines[i], 12, new PdfPoint(50, 780 - 20 * i), font);
        }
        File.WriteAllBytes(path, b.Build());
        return path;
    }
}

/// <summary>Test renderer: draws the page white with the black boxes, as a greyscale PNG.</summary>
public sealed class BoxRenderer : IPdfPageRenderer
{
    public List<RedactBox> Boxes { get; } = new();

    public byte[] RenderPng(string path, int page, double dpi, IReadOnlyList<RedactBox> boxes, double width, double height)
    {
        Boxes.AddRange(boxes);
        double k = dpi / 72;
        int w = (int)Math.Ceiling(width * k), h = (int)Math.Ceiling(height * k);
        var raw = new byte[(w + 1) * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                raw[y * (w + 1) + 1 + x] = (byte)(boxes.Any(b => x >= b.X * k && x < (b.X + b.W) * k && y >= b.Y * k && y < (b.Y + b.H) * k) ? 0 : 255);
        var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Fastest, true)) z.Write(raw);
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", [.. Be(w), .. Be(h), 8, 0, 0, 0, 0]);
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static byte[] Be(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        uint c = ~0u;
        foreach (var b in body) { c ^= b; for (int i = 0; i < 8; i++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1)); }
        s.Write(Be(data.Length)); s.Write(body); s.Write(Be((int)~c));
    }
}

/// <summary>Test OCR: the words it is given for a file's page, nothing for any other file.</summary>
public sealed class WordsOcr(string file, int page, params OcrWord[] words) : IPdfOcr
{
    public string Language => "de";
    public IReadOnlyList<OcrWord> RecognizePage(string pdfPath, int zeroBasedPage) =>
        Path.GetFullPath(pdfPath) == Path.GetFullPath(file) && zeroBasedPage == page ? words : [];
}
