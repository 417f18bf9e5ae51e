/*
 * Runs a command-line scan. It loads signatures from the downloader's folder into a ScanEngine,
 * scans the positional paths, and prints each finding with its detections, then each skipped path,
 * then a summary line. Messages are chosen in German or English through M.
 */
using SecManager.Core.Antivirus;
using SecManager.Core.Engine;

namespace SecManager.Seccav;

public static partial class Program
{
    /// <summary>
    /// Scans the paths after "scan" with the signatures in the folder (plus the built-in checks).
    /// The exit code is 0 when nothing was found and 1 on any finding.
    /// </summary>
    private static int Scan(SeccavDownloader dl, string[] a, CancellationToken ct)
    {
        var paths = Positional(a);
        // Without any paths, the result of Help() becomes the exit code.
        if (paths.Count == 0) return Help();
        var engine = new ScanEngine();
        // If the signatures cannot be read, a message is printed and the scan continues.
        try { engine.LoadSignatures(dl.Dir); }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            Console.WriteLine(M("Signaturen konnten nicht gelesen werden: ", "Could not read signatures: ") + ex.Message);
        }
        // This message also appears after a failed load, when no sources were loaded.
        if (engine.Signatures.Sources.Count == 0)
            Console.WriteLine(M("Keine Signaturen geladen – nur die eingebauten Prüfungen laufen.",
                                "No signatures loaded – only the built-in checks run."));
        ScanReport r = engine.Scan(paths, null, ct);
        foreach (FileVerdict f in r.Findings)
        {
            // Every verdict other than Malicious is printed as suspicious.
            string verdict = f.Verdict == Verdict.Malicious ? M("SCHÄDLICH", "MALICIOUS") : M("VERDÄCHTIG", "SUSPICIOUS");
            Console.WriteLine($"✘ {verdict} ({f.Score}) {f.Path}");
            foreach (Detection d in f.Detections)
                Console.WriteLine($"    {d.Detector}: {d.Name} ({d.Score})");
        }
        foreach (string s in r.Skipped)
            Console.WriteLine(M("  übersprungen: ", "  skipped: ") + s);
        Console.WriteLine(M($"{r.FilesScanned} Datei(en) geprüft, {r.MaliciousCount} schädlich, {r.SuspiciousCount} verdächtig, {r.Skipped.Count} übersprungen.",
                            $"{r.FilesScanned} file(s) scanned, {r.MaliciousCount} malicious, {r.SuspiciousCount} suspicious, {r.Skipped.Count} skipped."));
        // Suspicious findings also give 1. Skipped paths do not affect the exit code.
        return r.Findings.Count > 0 ? 1 : 0;
    }
}
