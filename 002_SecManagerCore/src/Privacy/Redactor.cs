/*
 * Redacts PDF and Office (DOCX, XLSX, PPTX) files against a RedactionSpec and reports what was
 * hidden and what may still be readable. Redact chooses a branch by file extension and writes into
 * a temporary file beside the output, which is moved into place only after the branch succeeds.
 * The Office branch rewrites the text characters inside the ZIP's XML parts. The PDF branch finds
 * word boxes with PdfPig, or OCR on pages without a text layer, then rebuilds only the pages with
 * hits as PNG images with PdfSharp. Both branches reread the saved file to list leftover matches.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SecManager.Core.Pdf;
using System.Security.Cryptography;
using UglyToad.PdfPig;

namespace SecManager.Core.Privacy;

public sealed record TextPart(string Where, int Number, string Text);

/// <summary>Dauerhafte Schwärzung. PDF-Seiten, auf denen etwas stand, werden neu aufgebaut: die Seite
/// wird mit schwarzen Rechtecken über den Fundstellen als Bild dargestellt und ersetzt; danach ist
/// der Text nicht mehr auswählbar, durchsuchbar oder kopierbar.
/// Seiten ohne Treffer bleiben unverändert. Grafiken/Bilder sind nicht erfasst.</summary>
public static class Redactor
{
    /// <summary>
    /// Resolution passed to the renderer for every rebuilt PDF page.
    /// </summary>
    public const double Dpi = 200;
    private const char Block = '█';

    /// <summary>Vorschau: (Fundstelle, maskierter Wert). Der Klartext verlässt den Kern nicht.</summary>
    public static List<(string Where, string Masked)> Preview(string path, RedactionSpec spec, IPdfOcr? ocr = null)
    {
        // Only masked values are collected, so the preview never carries a full matched string.
        var list = new List<(string, string)>();
        foreach (var (where, _, text) in TextExtractor.Extract(path, ocr))
            foreach (var (idx, len) in spec.Ranges(text))
                list.Add((where, Mask(text.Substring(idx, len))));
        return list;
    }

    /// <exception cref="ArgumentException">Keine Kriterien angegeben.</exception>
    public static RedactionReport Redact(string input, string output, RedactionSpec spec,
        IPdfPageRenderer? renderer = null, bool cleanMetadata = true, IPdfOcr? ocr = null)
    {
        // Checked before any path work, so an empty spec creates no files.
        if (spec.IsEmpty) throw new ArgumentException("Nichts zum Schwärzen angegeben.");
        var ext = Path.GetExtension(input).ToLowerInvariant();
        // When no output is given, the default is the input's stem plus "_geschwärzt" with the
        // same extension, in the input's folder.
        output = PdfService.EnsureNew(output ?? Path.Combine(Path.GetDirectoryName(input)!,
            Path.GetFileNameWithoutExtension(input) + "_geschwärzt" + ext), input);
        // The temp name keeps the real extension next to the output, so a failed run leaves no
        // half-written file under the final name.
        var temp = Path.Combine(Path.GetDirectoryName(output)!,
            Path.GetFileNameWithoutExtension(output) + ".tmp" + ext);
        try
        {
            RedactionReport rep;
            if (ext == ".pdf")
                rep = RedactPdf(input, temp, spec, renderer ?? throw new InvalidOperationException(
                    "Für PDF fehlt die Seitenwiedergabe."), cleanMetadata, ocr);
            else if (TextExtractor.OfficeExts.Contains(ext))
                rep = RedactOffice(input, temp, spec, cleanMetadata);
            else throw new NotSupportedException(
                "Schwärzung ist für PDF, DOCX, XLSX und PPTX möglich.");
            // Reached only after the branch returned without throwing, so an exception leaves the
            // target path unwritten.
            File.Move(temp, output);
            return rep with { OutputPath = output };
        }
        finally { try { File.Delete(temp); } catch (IOException) { } }
    }

    /// <summary>
    /// Copies every ZIP entry in order; entries that hold text are parsed as XML, blanked in place
    /// and saved again, the others are copied byte for byte.
    /// </summary>
    private static RedactionReport RedactOffice(string input, string output, RedactionSpec spec, bool cleanMeta)
    {
        var ext = Path.GetExtension(input).ToLowerInvariant();
        var removed = new List<string>();
        var areas = 0;
        using (var src = System.IO.Compression.ZipFile.OpenRead(input))
        using (var fs = new FileStream(output, FileMode.CreateNew, FileAccess.Write))
        using (var dst = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
        {
            foreach (var e in src.Entries)
            {
                // The entry is created before the branch, so both the copy and the rewrite keep
                // the original entry name and order.
                using var outEntry = dst.CreateEntry(e.FullName, System.IO.Compression.CompressionLevel.Optimal).Open();
                if (!TextExtractor.IsTextPart(ext, e.FullName))
                {
                    using var s = e.Open(); s.CopyTo(outEntry); continue;
                }
                System.Xml.Linq.XDocument doc;
                using (var s = e.Open()) doc = System.Xml.Linq.XDocument.Load(s);
                foreach (var ts in TextExtractor.Paragraphs(doc))
                {
                    // Ranges are found on the concatenated paragraph, so a match split across
                    // several formatting runs is still caught.
                    var para = string.Concat(ts.Select(t => t.Value));
                    foreach (var (idx, len) in spec.Ranges(para))
                    {
                        removed.Add(para.Substring(idx, len));
                        areas++;
                        // Blank keeps every run's length, so the later ranges of the same
                        // paragraph, found before any change, still point at the right characters.
                        Blank(ts, idx, len);
                    }
                }
                // UTF-8 without a byte order mark; DisableFormatting avoids adding whitespace that
                // would change the text in the runs.
                using var w = new StreamWriter(outEntry, new System.Text.UTF8Encoding(false));
                doc.Save(w, System.Xml.Linq.SaveOptions.DisableFormatting);
            }
        }
        if (cleanMeta)
        {
            // Metadaten der gespeicherten Datei direkt am Ergebnis löschen
            var tmp = Path.Combine(Path.GetDirectoryName(output)!,
                Path.GetFileNameWithoutExtension(output) + ".clean" + ext);
            // Clean writes a cleaned copy to a separate path, which then replaces the output.
            var (p, _) = Metadata.MetadataService.Clean(output, tmp);
            File.Move(p, output, true);
        }

        // Kontrolle der gespeicherten Ausgabedatei, nicht nur der semantischen Absätze
        var residual = new List<string>();
        // The saved file is reread after metadata cleaning, so the check sees what will actually
        // be handed on.
        foreach (var part in TextExtractor.Extract(output))
            if (spec.Ranges(part.Text).Count > 0) residual.Add(part.Where + ": Text noch vorhanden");
        residual.AddRange(RawResidual(output, removed));
        // Office redaction reports zero rebuilt pages; the area count is the number of ranges
        // blanked.
        return new RedactionReport(output, areas, 0, residual,
            new[] { "Nicht geprüft/geschwärzt: Bilder, eingebettete Objekte, Diagramme, Textfelder in Grafiken und Änderungsverlauf. Bitte Ergebnis ansehen.",
                "Zahlenwerte in Excel-Zellen (ohne Textformat) werden nicht erkannt." });
    }

    /// <summary>Ersetzt die getroffenen Zeichen durch █, lässt die übrigen Formatierungen stehen.</summary>
    private static void Blank(List<System.Xml.Linq.XElement> ts, int idx, int len)
    {
        // acc is the offset of the current run inside the concatenated paragraph. Example: runs
        // "ab" and "cdef", idx 1, len 3: the first run gets a=1, b=2 and becomes "a█"; the second
        // gets a=0, b=2 and becomes "██ef".
        int acc = 0;
        foreach (var t in ts)
        {
            var s = t.Value;
            int a = Math.Max(idx - acc, 0), b = Math.Min(idx + len - acc, s.Length);
            // Runs outside the range get b <= a and stay untouched.
            if (b > a) t.Value = s[..a] + new string(Block, b - a) + s[b..];
            acc += s.Length;
        }
    }

    /// <summary>Prüft, ob eine entfernte Absatzzeichenfolge in sonstigen Teilen der gespeicherten
    /// Datei (z. B. Bildbeschriftungen in document.xml, Beziehungen, eingebettete Texte) noch
    /// vorkommt. Die Prüfung läuft auf der gespeicherten Datei, nicht nur auf der zuvor
    /// eingelesenen Eingabe.</summary>
    private static IEnumerable<string> RawResidual(string path, List<string> replaced)
    {
        // Strings shorter than three characters after trimming are skipped, and duplicates are
        // searched once.
        var needles = replaced.Where(r => r.Trim().Length >= 3).Distinct().ToList();
        if (needles.Count == 0) yield break;
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        // Only .xml and .rels entries are read as text; other entries are not scanned.
        foreach (var e in zip.Entries.Where(e => e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                                              || e.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)))
        {
            using var r = new StreamReader(e.Open());
            var raw = r.ReadToEnd();
            foreach (var n in needles)
                if (raw.Contains(n, StringComparison.OrdinalIgnoreCase))
                { yield return e.FullName + ": enthält noch einen geschwärzten Wert (z. B. Link oder Eigenschaft)"; break; }
        }
    }

    /// <summary>
    /// Two passes: PdfPig finds the hit boxes per page, then PdfSharp writes a new document in
    /// which only pages with hits are replaced by rendered images.
    /// </summary>
    private static RedactionReport RedactPdf(string input, string output, RedactionSpec spec,
        IPdfPageRenderer renderer, bool cleanMeta, IPdfOcr? ocr)
    {
        var pages = new Dictionary<int, List<RedactBox>>();
        int count = 0;
        var notes = new List<string>();
        int ocrPages = 0;
        var mediaBoxes = new Dictionary<int, (double W, double H)>();
        using (var doc = UglyToad.PdfPig.PdfDocument.Open(input))
        {
            foreach (var page in doc.GetPages())
            {
                // Media boxes are recorded for every page under a zero-based index, matching the
                // PdfSharp page loop later.
                mediaBoxes[page.Number - 1] = (page.Width, page.Height);
                // Treffer zeichengenau: jedes Wort liegt mit Anfang/Ende in der verketteten Seitenzeichenfolge
                var words = page.GetWords()
                    .Select(w => (w.Text, X: w.BoundingBox.Left, Y: page.Height - w.BoundingBox.Top,
                                  W: w.BoundingBox.Width, H: w.BoundingBox.Height)).ToList();
                bool fromOcr = false;
                // Keine Textebene (gescannte Seite): ohne Erkennung lässt sich dort nichts auffinden,
                // obwohl das Ergebnis als geprüft gemeldet würde – das wäre ein irreführender Schutz.
                if (words.Count == 0 && ocr != null)
                {
                    words = ocr.RecognizePage(input, page.Number - 1)
                        .Select(w => (w.Text, X: w.X, Y: w.Y, W: w.W, H: w.H)).ToList();
                    // ocrPages counts every page sent to OCR, even when recognition returned no
                    // words.
                    fromOcr = words.Count > 0;
                    ocrPages++;
                }
                if (words.Count == 0) continue;
                var full = new System.Text.StringBuilder();
                var spans = new List<(int From, int To)>();
                foreach (var w in words)
                {
                    // Words are joined with single spaces, and spans holds each word's half-open
                    // [From, To) position in that joined string.
                    if (full.Length > 0) full.Append(' ');
                    int a = full.Length;
                    full.Append(w.Text);
                    spans.Add((a, full.Length));
                }
                var hay = fromOcr ? OcrText.Normalize(full.ToString()) : full.ToString();
                var hits = spec.Ranges(hay);
                if (hits.Count == 0) continue;
                var mb = page.MediaBox.Bounds;
                var cb = page.CropBox.Bounds;
                // Geometry checks run only on pages with hits; a cropped page differing by more
                // than half a point aborts the whole redaction.
                if (Math.Abs(mb.Left - cb.Left) > 0.5 || Math.Abs(mb.Bottom - cb.Bottom) > 0.5 ||
                    Math.Abs(mb.Width - cb.Width) > 0.5 || Math.Abs(mb.Height - cb.Height) > 0.5)
                    throw new NotSupportedException($"Seite {page.Number} hat einen Beschnittrahmen (CropBox) und wird nicht unterstützt.");
                if (page.Rotation.Value != 0 || mb.Left != 0 || mb.Bottom != 0)
                    throw new NotSupportedException($"Seite {page.Number} ist gedreht oder hat einen verschobenen Seitenrand und wird nicht unterstützt.");
                var list = new List<RedactBox>();
                foreach (var (idx, len) in hits)
                {
                    count++;
                    for (int i = 0; i < words.Count; i++)
                        // jedes überlappende Wort; nur ein teilweise getroffenes Wort darf nicht übrig bleiben
                        if (spans[i].From < idx + len && spans[i].To > idx)
                        {
                            var w = words[i];
                            // For a word of height 10: padX = 1.5, padY = 1.5, padDesc = 3.5, so
                            // the box grows by 3 in width and 5 in height.
                            double padX = Math.Max(1.5, w.H * 0.12), padY = Math.Max(1.5, w.H * 0.15);
                            // Zuschlag nach unten deckt auch Unterlängen ab
                            double padDesc = Math.Max(2.0, w.H * 0.35);
                            list.Add(new RedactBox(w.X - padX, w.Y - padY,
                                w.W + 2 * padX, w.H + padY + padDesc));
                        }
                }
                pages[page.Number - 1] = list;
            }
        }
        // Thrown inside Redact's try, so the temp file is removed and no output appears.
        if (pages.Count == 0)
            throw new InvalidOperationException("Keine Treffer gefunden – es wurde nichts geändert.");

        using var src2 = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        using var dst = new PdfSharp.Pdf.PdfDocument();
        for (int i = 0; i < src2.PageCount; i++)
        {
            // Pages without hits are imported unchanged, keeping their text layer.
            if (!pages.TryGetValue(i, out var list)) { dst.AddPage(src2.Pages[i]); continue; }
            var (pw, ph) = mediaBoxes[i];
            var png = renderer.RenderPng(input, i, Dpi, list, pw, ph);
            var outPage = dst.AddPage();
            // The new page takes the recorded media box size in points, so the image fills exactly
            // the original page area.
            outPage.Width = XUnit.FromPoint(pw);
            outPage.Height = XUnit.FromPoint(ph);
            using var g = XGraphics.FromPdfPage(outPage);
            using var ms = new MemoryStream(png);
            using var img = XImage.FromStream(ms);
            g.DrawImage(img, 0, 0, pw, ph);
        }
        if (cleanMeta)
        {
            // Only these four document info fields are cleared in the PDF branch.
            dst.Info.Title = ""; dst.Info.Author = ""; dst.Info.Subject = ""; dst.Info.Keywords = "";
        }
        dst.Save(output);

        // Kontrolle: neu aufgebaute Seiten dürfen keine Textebene mehr haben
        var residual = new List<string>();
        // A rebuilt page that still carries letters means the image replacement did not remove its
        // text layer.
        using (var chk = UglyToad.PdfPig.PdfDocument.Open(output))
            foreach (var p in chk.GetPages())
                if (pages.ContainsKey(p.Number - 1) && p.Letters.Count > 0)
                    residual.Add($"Seite {p.Number}: enthält noch eine Textebene");
        foreach (var part in TextExtractor.Extract(output))
            if (spec.Ranges(part.Text).Count > 0) residual.Add(part.Where + ": Text noch vorhanden");
        // Bildkontrolle: neu aufgebaute Seiten per Texterkennung erneut lesen
        if (ocr != null)
            foreach (var p in pages.Keys.OrderBy(k => k))
                foreach (var ln in OcrText.Lines(ocr.RecognizePage(output, p)))
                    if (spec.Ranges(ln).Count > 0) { residual.Add($"Seite {p + 1}: per Texterkennung noch lesbar"); break; }
        if (ocr != null)
            notes.Add("Bildkontrolle per Texterkennung (" + ocr.Language + ") durchgeführt" +
                (ocrPages > 0 ? $"; {ocrPages} Seite(n) ohne Textebene wurden per Texterkennung gelesen" : "") + ". Texterkennung kann Zeichen verwechseln; bitte das Ergebnis ansehen.");
        else
            notes.Add("Ohne Texterkennung werden gescannte Seiten ohne Textebene nicht erkannt.");
        notes.Add($"{pages.Count} Seite(n) wurden als Bild neu aufgebaut; dort ist der Text nicht mehr auswählbar oder durchsuchbar. Übrige Seiten bleiben unverändert.");
        notes.Add(ocr == null
            ? "Prüfen Sie das Ergebnis vor der Weitergabe. Gescannte Seiten ohne Textebene werden ohne Texterkennung nicht erkannt."
            : "Prüfen Sie das Ergebnis vor der Weitergabe. Bilder und Grafiken innerhalb einer Seite mit Textebene werden nicht gelesen.");
        // count is the number of hits across all pages, not the number of boxes drawn.
        return new RedactionReport(output, count, pages.Count, residual, notes);
    }

    /// <summary>
    /// Values longer than six characters keep the first three and last two. Example: "ABCDEFGHIJ"
    /// becomes "ABC*****IJ". Shorter values are fully starred.
    /// </summary>
    private static string Mask(string v) =>
        v.Length > 6 ? v[..3] + new string('*', v.Length - 5) + v[^2..] : new string('*', v.Length);
}
