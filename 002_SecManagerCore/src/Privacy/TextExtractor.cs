using System.IO.Compression;
using System.Xml.Linq;
using UglyToad.PdfPig;

namespace SecManager.Core.Privacy;

/// <summary>
/// Liest den Text aus den Dateien, die Anzeigeprüfer sicher weitergeben können — PDF-Dokumente,
/// Word-, Excel-, PowerPoint- und Textdateien.
///
/// Der Name der Datei ist ihr Typ. Eine entsprechend benannte Textdatei wäre genauso einzulesen.
/// </summary>
public static class TextExtractor
{
    /// <summary>Office-Formate sind Zip-Archive mit XML darin.</summary>
    public static readonly string[] OfficeExts = [".docx", ".xlsx", ".pptx", ".docm", ".xlsm", ".pptm"];

    /// <summary>Größte Datei, für die noch ein Text zurückgegeben wird.</summary>
    public const long MaxBytes = 50L * 1024 * 1024;

    public static bool IsSupported(string path)
    {
        var ext = Path.GetExtension(path);
        return ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase)
            || OfficeExts.Contains(ext, StringComparer.OrdinalIgnoreCase)
            || PrivacyScanner.TextExtensions.Contains(ext);
    }

    /// <summary>
    /// Der Text einer Datei, abschnittweise — Seite, Folie, Tabellenblatt. Abschnitt für Abschnitt,
    /// damit eine Jahresmappe der Anzeige nicht als ein einziger Klotz entgegenkommt.
    /// </summary>
    public static IEnumerable<TextPart> Extract(string path, IPdfOcr? ocr = null)
    {
        // The extension is lowercased because OfficeExts is lowercase and compared ordinally
        // below.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".pdf")
        {
            // ExtractPdf is an iterator, so the PDF is opened only once enumeration starts and is
            // closed when it finishes or is disposed. Open errors therefore show up during
            // enumeration, not here.
            return ExtractPdf(path, ocr);
        }

        return OfficeExts.Contains(ext) ? ExtractOffice(path) : ExtractText(path);
    }

    private static IEnumerable<TextPart> ExtractText(string path)
    {
        var i = 0;
        foreach (var line in File.ReadLines(path))
        {
            // Numbering starts at 1, so label and number both give the one-based line number.
            yield return new TextPart("Zeile " + ++i, i, line);
        }
    }

    /// <summary>
    /// Abschnittweise — Seite für Seite, statt den Text des ganzen Dokuments erst aufzubauen. Eine
    /// Akte mit vierhundert Seiten ist kein Grund, sie vollständig im Speicher zu halten, bevor die
    /// erste Zeile angezeigt wird.
    /// </summary>
    private static IEnumerable<TextPart> ExtractPdf(string path, IPdfOcr? ocr)
    {
        using var doc = PdfDocument.Open(path);
        foreach (var page in doc.GetPages())
        {
            var read = false;
            foreach (var line in Lines(page))
            {
                read = true;
                yield return new TextPart("Seite " + page.Number, page.Number, line);
            }

            // OCR runs only for pages where no word was found. PdfPig page numbers are one-based
            // and the recognizer gets a zero-based index.
            if (!read && ocr is not null)
            {
                foreach (var line in OcrText.Lines(ocr.RecognizePage(path, page.Number - 1)))
                {
                    yield return new TextPart($"Seite {page.Number} (Texterkennung)", page.Number, line);
                }
            }
        }
    }

    /// <summary>
    /// Eine Zeile je Grundlinie. Die Reihenfolge der Wörter im Dokument sagt nichts über ihre Lage
    /// am Blatt.
    /// </summary>
    internal static IEnumerable<string> Lines(UglyToad.PdfPig.Content.Page page)
    {
        // Word bottoms are grouped in steps of 4 units. Bottoms 99 and 101 both round to 25 and
        // share a line, but 101.9 (25) and 102.1 (26) split.
        const double precision = 4.0;

        double? currentTop = null;
        // PDF y grows upward, so descending bottoms read top to bottom, and left to right within a
        // line.
        var words = new List<UglyToad.PdfPig.Content.Word>(
            page.GetWords().OrderByDescending(w => Math.Round(w.BoundingBox.Bottom / precision))
                          .ThenBy(w => w.BoundingBox.Left));

        var line = new List<string>();
        foreach (var word in words)
        {
            var top = Math.Round(word.BoundingBox.Bottom / precision);
            // The null check keeps the first word from flushing an empty line.
            if (currentTop is not null && top != currentTop)
            {
                yield return string.Join(' ', line);
                line.Clear();
            }

            currentTop = top;
            line.Add(word.Text);
        }

        // A page without words yields nothing, which is what sets off OCR in ExtractPdf.
        if (line.Count > 0)
        {
            yield return string.Join(' ', line);
        }
    }

    /// <summary>
    /// Welche Dateien im Archiv Text enthalten. Word, Excel und PowerPoint bewahren die sichtbaren
    /// Inhalte in XML auf; ausgelassen werden Schriften, Bilder, Diagramme und die
    /// Auswertungsdaten hinter ihnen.
    /// </summary>
    public static bool IsTextPart(string ext, string entry)
    {
        // The ext argument is compared case-sensitively, so callers must pass it lowercased, as
        // ExtractOffice does.
        var e = entry.Replace('\\', '/').ToLowerInvariant();
        if (!e.EndsWith(".xml"))
        {
            return false;
        }

        return ext switch
        {
            ".docx" or ".docm" =>
                e is "word/document.xml" or "word/footnotes.xml" or "word/endnotes.xml" or "word/comments.xml"
                    || e.StartsWith("word/header") || e.StartsWith("word/footer"),
            ".xlsx" or ".xlsm" =>
                e == "xl/sharedstrings.xml" || e.StartsWith("xl/comments") || e.StartsWith("xl/worksheets/sheet"),
            ".pptx" or ".pptm" =>
                e.StartsWith("ppt/slides/slide") || e.StartsWith("ppt/notesslides/") || e.StartsWith("ppt/comments/"),
            _ => false,
        };
    }

    private static IEnumerable<TextPart> ExtractOffice(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        using var archive = ZipFile.OpenRead(path);
        var i = 0;

        // Alphabetisch, Zahlen nach ihrem Wert (slide2 vor slide10), nicht in der Reihenfolge des Archivs — die ist keine sichere Lesereihenfolge.
        foreach (var entry in archive.Entries.Where(e => IsTextPart(ext, e.FullName))
                     .OrderBy(e => System.Text.RegularExpressions.Regex.Replace(e.FullName, @"\d+", m => m.Value.PadLeft(10, '0')), StringComparer.Ordinal))
        {
            XDocument doc;
            using (var stream = entry.Open())
            {
                doc = XDocument.Load(stream);
            }

            // Jeder Absatz, jede Zelle wird für sich zurückgegeben.
            // Die Fragmente stehen in der Reihenfolge, in der sie im Absatz stehen.
            var where = Label(ext, entry.FullName);
            foreach (var paragraph in Paragraphs(doc))
            {
                // Runs are joined without a separator, so a word split across runs comes back
                // whole.
                var text = string.Concat(paragraph.Select(t => t.Value));
                // Empty paragraphs are skipped and do not advance the number.
                if (text.Length == 0)
                {
                    continue;
                }

                yield return new TextPart(where, ++i, text);
            }
        }
    }

    private static string Label(string ext, string entry)
    {
        var name = Path.GetFileNameWithoutExtension(entry);
        var e = entry.Replace('\\', '/').ToLowerInvariant();
        if (ext.StartsWith(".pptx") || ext.StartsWith(".pptm"))
        {
            return e.Contains("notesslide") ? "Notizen " + name.Replace("notesSlide", "")
                : e.Contains("comment") ? "Kommentare"
                : "Folie " + name.Replace("slide", "");
        }

        if (e.EndsWith("document.xml")) return "Dokument";
        if (e.Contains("/header")) return "Kopfzeile";
        if (e.Contains("/footer")) return "Fußzeile";
        if (e.Contains("footnotes")) return "Fußnoten";
        if (e.Contains("endnotes")) return "Endnoten";
        if (e.Contains("comments")) return "Kommentare";
        if (e.EndsWith("sharedstrings.xml")) return "Tabellentexte";
        if (e.Contains("worksheets/sheet")) return "Tabellenblatt " + name.Replace("sheet", "");
        return entry.Replace('\\', '/');
    }

    /// <summary>
    /// Absätze als Folgen von XML-Knoten statt als einzelner Text.
    /// </summary>
    internal static IEnumerable<List<XElement>> Paragraphs(XDocument x)
    {
        // Jeder Absatz ist ein Vaterknoten: Word und PowerPoint `p`, Excel `si` (gemeinsame Tabelle),
        // `is` (Zellen) und `text` (Kommentare). `t`-Knoten werden geordnet und dem nächsten
        // umschließenden Absatz zugeordnet; PowerPoints `p:text` hält den Text selbst.
        foreach (var p in x.Descendants().Where(e =>
            e.Name.LocalName is "p" or "si" or "is" or "text"))
        {
            // Each t counts only for its nearest enclosing paragraph, so nested paragraphs never
            // repeat their text in the outer one.
            var pieces = p.Descendants()
                .Where(t => t.Name.LocalName == "t" && t.Ancestors().FirstOrDefault(a =>
                    a.Name.LocalName is "p" or "si" or "is" or "text") == p)
                .ToList();
            if (p.Name.LocalName == "text" && !p.HasElements) pieces.Add(p);
            if (pieces.Count > 0)
            {
                yield return pieces;
            }
        }
    }
}
