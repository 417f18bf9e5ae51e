using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace SecManager.Core.Pdf;

/// <summary>Vergleicht das Ergebnis einer Komprimierung mit dem Original.</summary>
public sealed record CompressResult(string OutputPath, long OriginalBytes, long NewBytes)
{
  /// <summary>
  /// This is negative when the output is larger. 1000 → 800 bytes gives 20.
  /// </summary>
  public double SavedPercent => OriginalBytes == 0 ? 0 : 100.0 * (OriginalBytes - NewBytes) / OriginalBytes;
}

/// <summary>
/// PDF-Werkzeuge auf PDFsharp-Basis. Ergebnisse werden immer in neue Dateien geschrieben –
/// vorhandene Dateien und die Quell-PDFs werden nie überschrieben.
/// </summary>
public sealed class PdfService
{
  /// <summary>Seitenzahl ohne ganzes Dokument in den Speicher zu laden.</summary>
  public static int GetPageCount(string path)
  {
    using var doc = PdfReader.Open(path, PdfDocumentOpenMode.InformationOnly);
    return doc.PageCount;
  }

  public string Merge(IReadOnlyList<string> inputs, string outputPath)
  {
    if (inputs.Count < 2) throw new ArgumentException("Mindestens zwei PDFs auswählen.");
    // The path is resolved before any input is opened. Inputs count as taken, so the output never
    // replaces a source.
    outputPath = EnsureNew(outputPath, inputs);
    using var target = new PdfDocument();
    foreach (var input in inputs)
    {
      // Import mode is required so that pages can be added to another document. Each source is
      // disposed only after its pages have been copied.
      using var src = PdfReader.Open(input, PdfDocumentOpenMode.Import);
      foreach (PdfPage page in src.Pages)
        target.AddPage(page);
    }
    target.Save(outputPath);
    return outputPath;
  }

  /// <summary>Teilt ein PDF. Ohne Bereiche: jede Seite für sich. Mit Bereichen ("1-3","5"): je Bereich ein eigenes Ziel.</summary>
  public IReadOnlyList<string> Split(string input, string outputDir, IReadOnlyList<string>? ranges = null)
  {
    Directory.CreateDirectory(outputDir);
    using var src = PdfReader.Open(input, PdfDocumentOpenMode.Import);
    var stem = Path.GetFileNameWithoutExtension(input);
    // ToList parses every range up front, so a bad range throws before any file is written. Commas
    // become underscores: "1-3,5" → label "1-3_5".
    var groups = (ranges == null || ranges.Count == 0)
      ? Enumerable.Range(0, src.PageCount).Select(i => ($"Seite{i + 1}", new List<int> { i })).ToList()
      : ranges.Select(r => (r.Replace(',', '_'), PageRange.Parse(r, src.PageCount))).ToList();
    var results = new List<string>();
    foreach (var (label, idxs) in groups)
    {
      using var doc = new PdfDocument();
      foreach (var i in idxs)
        doc.AddPage(src.Pages[i]);
      // Only the input is passed as taken. Files written earlier in this loop already exist on
      // disk, so a repeated range gets " (1)".
      var outPath = EnsureNew(Path.Combine(outputDir, stem + "_" + label + ".pdf"), new[] { input });  // nie vorhandene Dateien überschreiben
      doc.Save(outPath);
      results.Add(outPath);
    }
    return results;
  }

  /// <summary>Dreht Seiten – alle oder nur angegebene. Das Originaldokument wird nicht verändert.</summary>
  public string Rotate(string input, string outputPath, int degrees, string? pagesSpec = null)
  {
    // Negative angles are allowed. -90 on a page at 0 gives ((-90 % 360) + 360) % 360 = 270.
    if (degrees % 90 != 0) throw new ArgumentException("Drehung muss ein Vielfaches von 90 sein.");
    outputPath = EnsureNew(outputPath, new[] { input });
    // Modify mode changes only the in-memory copy, and it is saved to the new path.
    using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
    var pages = string.IsNullOrWhiteSpace(pagesSpec) ? Enumerable.Range(0, doc.PageCount).ToList() : PageRange.Parse(pagesSpec, doc.PageCount);
    foreach (var i in pages)
      doc.Pages[i].Rotate = ((doc.Pages[i].Rotate + degrees) % 360 + 360) % 360;
    doc.Save(outputPath);
    return outputPath;
  }

  /// <summary>Komprimiert, indem die Inhaltsströme mit FlateDecode (beste Kompression)
  /// neu geschrieben werden, und speichert das Ergebnis in eine neue Datei.</summary>
  public CompressResult Compress(string input, string outputPath)
  {
    outputPath = EnsureNew(outputPath, new[] { input });
    using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
    doc.Options.CompressContentStreams = true;
    doc.Options.NoCompression = false;
    doc.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
    // JPEG images are not re-encoded with Flate.
    doc.Options.UseFlateDecoderForJpegImages = PdfUseFlateDecoderForJpegImages.Never;
    // PDFsharp re-encodes a page's content stream only once its Contents have been read.
    foreach (PdfPage page in doc.Pages) _ = page.Contents;
    doc.Save(outputPath);
    // Both sizes are read after saving, so the result reflects the written file.
    return new CompressResult(outputPath, new FileInfo(input).Length, new FileInfo(outputPath).Length);
  }

  /// <summary>Gibt einen Pfad zurück, der noch nicht existiert – hängt sonst " (1)", " (2)" … an.</summary>
  public static string EnsureNew(string path, params IEnumerable<string> originals)
  {
    // Full paths and case-insensitive comparison make "A.pdf" and ".\a.pdf" match the same source.
    var full = Path.GetFullPath(path);
    // Auch die Quell-PDFs selbst sind tabu.
    var taken = originals.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
    if (!File.Exists(full) && !taken.Contains(full)) return full;
    var dir = Path.GetDirectoryName(full)!; var name = Path.GetFileNameWithoutExtension(full); var ext = Path.GetExtension(full);
    for (int n = 1; ; n++)
    {
      // If "a.pdf" exists, this tries "a (1).pdf", then "a (2).pdf", and so on.
      var candidate = Path.Combine(dir, name + " (" + n + ")" + ext);
      if (!File.Exists(candidate) && !taken.Contains(candidate)) return candidate;
    }
  }
}
