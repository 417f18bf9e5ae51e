using System.IO;
using SecManager.Core.Privacy;

namespace SecManager.Core.Files;
/// <summary>Eine Suchanfrage. NamePattern: mehrere Wörter = alle müssen im Namen stehen.</summary>
public sealed record FileQuery(
    IReadOnlyList<string> Roots,
    string NamePattern = "", // Wörter im Namen (alle), leer = egal
    IReadOnlyList<string>? Extensions = null, // ".docx", ".pdf" ... null = alle
    long? MinBytes = null, long? MaxBytes = null,
    DateTime? ModifiedAfter = null, DateTime? ModifiedBefore = null,
    int MaxResults = 5000, // harter Abbruch nach so vielen Treffern
    string ContentText = "", // Inhaltssuche (leer = aus)
    IPdfOcr? Ocr = null); // optionale OCR für gescannte PDFs

/// <summary>Ein gefundener Eintrag: Pfad, Größe und Änderungszeit für die Entscheidung.</summary>
public sealed record FoundFile(string Path, long Bytes, DateTime Modified)
{
    public string Name => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
}

public sealed record FileSearchResult(IReadOnlyList<FoundFile> Files,
    int InaccessibleFolders, bool Truncated, int ContentUnreadable = 0);

/// <summary>
/// Dateien nach Name/Typ/Alter/Größe und optional nach Inhalt finden.
/// </summary>
public sealed class FileFinder
{
    /// <param name="ct">Abbruchmarke: die Suche ist reine Laufzeit ohne Seiteneffekte, also
    /// abbrechbar.</param>
    public FileSearchResult Search(FileQuery q, CancellationToken ct = default)
    {
        var found = new List<FoundFile>();
        int inaccessible = 0, contentUnreadable = 0;
        // "Inhalt enthält": Textauszug über TextExtractor. Dateien, deren Text sich nicht
        // lesen lässt, zählen als ContentUnreadable statt als stiller Nichtfund.
        string content = q.ContentText.Trim();
        var exts = q.Extensions is null ? null
            : q.Extensions.Select(e => "." + e.Trim().TrimStart('.')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Splits on spaces only; an empty pattern lets every name pass.
        var terms = q.NamePattern.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Abbruch entlang der Enumeration; MaxResults deckelt die Trefferzahl.
        foreach (var root in q.Roots)
        {
            if (!Directory.Exists(root)) { inaccessible++; continue; }
            try
            {
                // IgnoreInaccessible skips unreadable subfolders without counting them; skipping
                // reparse points keeps junction loops out of the walk.
                foreach (var info in new DirectoryInfo(root).EnumerateFiles("*",
                    new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint }))
                {
                    // Cancellation throws out of Search, so hits found so far are lost.
                    ct.ThrowIfCancellationRequested();
                    if (exts is { Count: > 0 } && !exts.Contains(info.Extension)) continue;
                    if (terms.Any(t => !info.Name.Contains(t, StringComparison.OrdinalIgnoreCase))) continue;
                    if (q.MinBytes is { } mn && info.Length < mn) continue;
                    if (q.MaxBytes is { } mx && info.Length > mx) continue;
                    // Both date bounds are inclusive, compared with local LastWriteTime.
                    if (q.ModifiedAfter is { } ma && info.LastWriteTime < ma) continue;
                    if (q.ModifiedBefore is { } mb && info.LastWriteTime > mb) continue;
                    if (content.Length > 0)
                    {
                        // Nur die unterstützten Formate und Dateien bis 50 MiB lesen.
                        if (!TextExtractor.IsSupported(info.FullName) || info.Length > TextExtractor.MaxBytes) continue;
                        try
                        {
                            if (!TextExtractor.Extract(info.FullName, q.Ocr).Any(p =>
                                p.Text.Contains(content, StringComparison.OrdinalIgnoreCase)))
                                continue;
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException
                            and not OutOfMemoryException)
                        {
                            contentUnreadable++;
                            continue;
                        }
                    }
                    found.Add(new FoundFile(info.FullName, info.Length, info.LastWriteTime));
                    // Checked after adding, so a MaxResults of zero still yields one file, and
                    // Truncated is set even if no more files existed.
                    if (found.Count >= q.MaxResults)
                        return new FileSearchResult(found, inaccessible, true, contentUnreadable);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // An I/O error during the walk ends this root, keeps its earlier hits and counts
                // it once.
                inaccessible++;
            }
        }
        return new FileSearchResult(found, inaccessible, false, contentUnreadable);
    }
}
