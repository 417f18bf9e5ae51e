/*
 * Reads and strips document properties from PDF and Office Open XML files, choosing the handler by
 * lowercased file extension. Inspect reads the PDF Info dictionary through PdfSharp, or scans the
 * docProps parts of an Office ZIP archive with regular expressions. Clean writes a cleaned copy to
 * a path obtained from PdfService.EnsureNew, then runs Inspect on that copy so the caller learns
 * which fields remain. Office cleaning rebuilds the archive entry by entry: it drops the custom
 * properties part, replaces the core and app parts with empty roots, and copies everything else.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using SecManager.Core.Pdf;

namespace SecManager.Core.Metadata;

public sealed record MetaField(string Name, string Value);

public static partial class MetadataService
{
    private static readonly string[] OfficeExts = { ".docx", ".xlsx", ".pptx", ".docm", ".xlsm", ".pptm" };

    public static bool IsSupported(string path)
    {
        // Lowercasing lets ".PDF" or ".Docx" match the same lowercase list that Inspect and Clean
        // use.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext == ".pdf" || OfficeExts.Contains(ext);
    }

    public static List<MetaField> Inspect(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".pdf") return InspectPdf(path);
        if (OfficeExts.Contains(ext)) return InspectOffice(path);
        throw new NotSupportedException("Dateityp wird nicht unterstützt (PDF, DOCX, XLSX, PPTX).");
    }

    /// <summary>Bereinigt eine Kopie. Liefert den Ausgabepfad und die nach dem Reinigen gefundenen Felder.</summary>
    public static (string Path, List<MetaField> Remaining) Clean(string path, string? outputPath = null)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Without an explicit target, "D:\a\Bericht.docx" becomes "D:\a\Bericht_bereinigt.docx";
        // whatever EnsureNew returns is the path that is written and reported.
        outputPath = PdfService.EnsureNew(outputPath ??
            Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + "_bereinigt" + ext), path);

        if (ext == ".pdf") CleanPdf(path, outputPath);
        else if (OfficeExts.Contains(ext)) CleanOffice(path, outputPath);
        else throw new NotSupportedException("Dateityp wird nicht unterstützt (PDF, DOCX, XLSX, PPTX).");

        // Remaining is what Inspect still finds in the written copy, so an empty list means none
        // of the checked properties survived.
        return (outputPath, Inspect(outputPath));
    }

    // PDF -----------------------------------------------------------------
    private static List<MetaField> InspectPdf(string path)
    {
        // Import mode suffices because this path only reads the Info dictionary and the catalog.
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        var list = new List<MetaField>();
        // Null, empty and whitespace-only values are skipped, so unset properties produce no
        // entry.
        void Add(string n, string? v) { if (!string.IsNullOrWhiteSpace(v)) list.Add(new MetaField(n, v)); }

        Add("Titel", doc.Info.Title);
        Add("Autor", doc.Info.Author);
        Add("Thema", doc.Info.Subject);
        Add("Stichwörter", doc.Info.Keywords);
        Add("Erstellt mit", doc.Info.Creator);
        Add("PDF-Erzeuger", doc.Info.Producer);
        // The date properties yield a DateTime rather than null, so the key is checked first to
        // avoid reporting a date the file does not contain.
        if (doc.Info.Elements.ContainsKey("/CreationDate")) Add("Erstellt am", doc.Info.CreationDate.ToString("dd.MM.yyyy HH:mm"));
        if (doc.Info.Elements.ContainsKey("/ModDate")) Add("Geändert am", doc.Info.ModificationDate.ToString("dd.MM.yyyy HH:mm"));
        // Only the presence of the XMP stream is reported; its content is not parsed.
        if (doc.Internals.Catalog.Elements.ContainsKey("/Metadata")) list.Add(new MetaField("XMP-Metadaten", "vorhanden"));
        return list;
    }

    private static void CleanPdf(string input, string output)
    {
        // Modify mode is needed because the document is changed and saved.
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(input, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        // Clearing the whole Info dictionary removes every entry, dates included, not just the
        // fields Inspect lists.
        doc.Info.Elements.Clear();
        doc.Internals.Catalog.Elements.Remove("/Metadata"); // XMP-Metadaten-Stream
        // Saving to the separate output path leaves the input file unchanged.
        doc.Save(output);
    }

    // Office (docx/xlsx/pptx) ------------------------------------------------
    // Diese Formate sind ZIP-Archive. Die Dokument-Eigenschaften stehen unter
    // /docProps/core.xml und /docProps/app.xml. Zum Bereinigen werden nur diese
    // Teile geleert – der eigentliche Inhalt bleibt unverändert.
    [GeneratedRegex("<(?:dc:|cp:|dcterms:)?(creator|lastModifiedBy|title|subject|keywords|description|category|created|modified)\\b[^>]*>([^<]*)<", RegexOptions.IgnoreCase)]
    private static partial Regex CoreProp();
    /// <summary>
    /// Matches only unprefixed elements without attributes:
    /// "&lt;Application&gt;X&lt;/Application&gt;" yields Name "Application" and Value "X".
    /// </summary>
    [GeneratedRegex("<(Company|Manager|Application|AppVersion|Template)>([^<]*)<", RegexOptions.IgnoreCase)]
    private static partial Regex AppProp();

    private static List<MetaField> InspectOffice(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var list = new List<MetaField>();
        // Each docProps part is paired with its own pattern; a missing part is skipped rather than
        // treated as an error.
        foreach (var (entryName, rx) in new[] { ("docProps/core.xml", CoreProp()), ("docProps/app.xml", AppProp()) })
        {
            var entry = zip.GetEntry(entryName);
            if (entry == null) continue;
            using var r = new StreamReader(entry.Open());
            // Group 1 is the element name and group 2 the text up to the next '<'; "<dc:creator> A
            // </dc:creator>" gives ("creator", "A") after trimming.
            foreach (Match m in rx.Matches(r.ReadToEnd()))
                if (!string.IsNullOrWhiteSpace(m.Groups[2].Value)) list.Add(new MetaField(m.Groups[1].Value, m.Groups[2].Value.Trim()));
        }
        // Custom properties are only flagged as present, not parsed.
        if (zip.GetEntry("docProps/custom.xml") != null) list.Add(new MetaField("Benutzerdefinierte Eigenschaften", "vorhanden"));
        return list;
    }

    /// <summary>
    /// Root elements with namespace declarations but no children, so a later Inspect finds no
    /// matches in these parts.
    /// </summary>
    private const string EmptyCore = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:dcterms=\"http://purl.org/dc/terms/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"/>";
    private const string EmptyApp = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\"/>";

    private static void CleanOffice(string input, string output)
    {
        using var src = ZipFile.OpenRead(input);
        // CreateNew throws if the file already exists, so an existing output is never overwritten.
        using var fs = new FileStream(output, FileMode.CreateNew, FileAccess.Write);
        using var dst = new ZipArchive(fs, ZipArchiveMode.Create);
        foreach (var entry in src.Entries)
        {
            // The custom properties part is omitted from the copy entirely.
            if (entry.FullName.Equals("docProps/custom.xml", System.StringComparison.OrdinalIgnoreCase)) continue;
            using var outEntry = dst.CreateEntry(entry.FullName, CompressionLevel.Optimal).Open();
            if (entry.FullName.Equals("docProps/core.xml", System.StringComparison.OrdinalIgnoreCase)) { outEntry.Write(Encoding.UTF8.GetBytes(EmptyCore)); continue; }
            if (entry.FullName.Equals("docProps/app.xml", System.StringComparison.OrdinalIgnoreCase)) { outEntry.Write(Encoding.UTF8.GetBytes(EmptyApp)); continue; }
            using var inEntry = entry.Open();
            // Every other part is copied as decompressed content and recompressed into the new
            // archive.
            inEntry.CopyTo(outEntry);
        }
    }
}
