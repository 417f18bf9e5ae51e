/*
 * Scans the given files and folders for sensitive data and returns the findings together with a
 * list of skipped entries and their reasons. Text files are read line by line; PDF and Office
 * files are handed to TextExtractor, with OCR if one is set, and each extracted part is scanned
 * like one line. Every line runs through the same patterns. IBAN and card candidates must also
 * pass their check digits, and the previews hide most of each value. Matches offers the same
 * patterns as positions in a text, limited to the chosen kinds.
 */
using System.Text.RegularExpressions;

namespace SecManager.Core.Privacy;

/// <summary>Art eines Fundes.</summary>
public enum FindingKind { Iban, CreditCard, Email, Phone, Credential, PrivateKey }

/// <summary>Ein Fund in einer Datei.</summary>
public sealed record Finding(string File, int Line, FindingKind Kind, string Preview, string? Where = null);

/// <summary>
/// FilesScanned counts only files that were read without an exception, so a file listed in Skipped
/// for an error is not counted.
/// </summary>
public sealed record PrivacyScanResult(
    IReadOnlyList<Finding> Findings,
    int FilesScanned,
    IReadOnlyList<string> Skipped);

/// <summary>
/// Durchsucht Dateien und Ordner rekursiv nach sensiblen Daten.
/// Geprüft werden Textdateien, PDF und Office-Dokumente.
/// </summary>
public sealed class PrivacyScanner
{
    /// <summary>
    /// Only files with these extensions, or documents that IsDocument accepts, are opened; all
    /// others are ignored and not reported. The case-insensitive comparer lets ".TXT" match as
    /// well.
    /// </summary>
    public static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".csv", ".json", ".xml", ".md", ".log", ".ini", ".cfg", ".conf",
        ".env", ".yml", ".yaml", ".html", ".htm", ".sql", ".ps1", ".cs", ".py", ".js", ".ts",
        ".config", ".properties",
    };

    // — Muster —————————————————————————————————————————————————————————
    private static readonly Regex IbanRx = new(
        @"\b[A-Z]{2}\d{2}(?:[ ]?[A-Z0-9]{4}){2,7}(?:[ ]?[A-Z0-9]{1,4})?\b", RegexOptions.Compiled);

    // mind. 13 Ziffern, Leerstellen/Bindestriche zwischen den Gruppen erlaubt
    private static readonly Regex CardRx = new(
        @"\b(?:\d[ -]?){13,19}\b", RegexOptions.Compiled);

    /// <summary>
    /// Addresses are not checked beyond the pattern and appear unmasked in the preview.
    /// </summary>
    private static readonly Regex EmailRx = new(
        @"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b", RegexOptions.Compiled);

    /// <summary>
    /// Group 1 holds the keyword, which ScanLine uses as the label; the value needs at least four
    /// non-blank characters after ':' or '='.
    /// </summary>
    private static readonly Regex CredRx = new(
        @"(?i)\b(passwort|password|passwd|pwd|secret|api[_-]?key|token|kennwort)\b\s*[:=]\s*\S{4,}",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches only the PEM header line, so a key is reported once, at the line where it starts.
    /// </summary>
    private static readonly Regex KeyRx = new(
        @"-----BEGIN [A-Z ]*PRIVATE KEY-----", RegexOptions.Compiled);

    private static readonly Regex PhoneRx = new(
        @"(?<!\d)(?<!\d{4} )(?:\+49|0049|0)[ /-]?\d{2,5}[ /-]?\d{4,10}(?!\d)", RegexOptions.Compiled);

    /// <summary>
    /// Optionale Texterkennung für gescannte PDFs. <b>null = aus</b> – dann bleibt
    /// das Scannen rein lokal; mit OCR verlassen Seitenbilder die Maschine.
    /// </summary>
    public IPdfOcr? Ocr { get; init; }

    /// <summary>
    /// Applies only to plain text files; documents use TextExtractor.MaxBytes instead.
    /// </summary>
    private const long MaxFileBytes = 20L * 1024 * 1024; // 20 MiB – große Logs überspringen

    public PrivacyScanResult Scan(IEnumerable<string> roots, CancellationToken ct = default)
    {
        var findings = new List<Finding>();
        var skipped = new List<string>();
        int files = 0;

        // Skipping reparse points keeps symbolic links and junctions from being followed, which
        // could loop or leave the root. IgnoreInaccessible skips folders that cannot be read
        // instead of throwing.
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint };

        foreach (var root in roots)
        {
            IEnumerable<string> all;
            // A root given as a file still goes through the extension filter below; if its type is
            // not supported, it is silently ignored and not listed in Skipped.
            if (File.Exists(root)) all = [root];
            else if (Directory.Exists(root)) all = Directory.EnumerateFiles(root, "*", opts);
            else { skipped.Add(root + " (nicht gefunden)"); continue; }

            foreach (var f in all)
            {
                // Cancellation is checked once per file and is not caught below, so it stops the
                // whole scan.
                ct.ThrowIfCancellationRequested();
                var ext = Path.GetExtension(f);
                if (!TextExtensions.Contains(ext) && !IsDocument(f)) continue;

                try
                {
                    var info = new FileInfo(f);
                    var limit = IsDocument(f) ? TextExtractor.MaxBytes : MaxFileBytes;
                    if (info.Length > limit) { skipped.Add(f + " (zu groß)"); continue; }

                    // ToList runs the lazy ScanFile inside this try, so read errors land in
                    // Skipped, and the count is known for the PDF check below.
                    var fileFindings = ScanFile(f).ToList();
                    findings.AddRange(fileFindings);

                    // Gescannte PDFs haben keine Textebene – ohne OCR blieben sie
                    // unsichtbar. „Keine Funde“ wäre hier eine Beruhigung, die nicht
                    // stimmt, also muss die Datei als ungeprüft gemeldet werden.
                    if (IsDocument(f) && fileFindings.Count == 0 &&
                        Path.GetExtension(f).Equals(".pdf", StringComparison.OrdinalIgnoreCase) &&
                        !TextExtractor.Extract(f, Ocr).Any())
                        skipped.Add(f + " (keine Textebene, evtl. gescannt – "
                                      + (Ocr is null ? "Texterkennung ist aus" : "auch per Texterkennung kein Text gefunden") + ")");
                    // A PDF reported without a text layer is still counted here, so it appears
                    // both in FilesScanned and in Skipped.
                    files++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                { skipped.Add(f + " (" + ex.Message + ")"); }
            }
        }
        return new PrivacyScanResult(findings, files, skipped);
    }

    /// <summary>Office- und PDF-Dokumente werden je nach Verfahren gelesen.</summary>
    public static bool IsDocument(string file)
    {
        var ext = Path.GetExtension(file);
        return ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
               TextExtractor.OfficeExts.Contains(ext, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Alle Funde einer einzelnen Datei (auch für Tests).</summary>
    public IEnumerable<Finding> ScanFile(string file)
    {
        // Each extracted part has its own number and location; the `with` copy adds Where to the
        // finding without changing ScanLine.
        if (IsDocument(file))
        {
            foreach (var part in TextExtractor.Extract(file, Ocr))
                foreach (var f in ScanLine(file, part.Number, part.Text))
                    yield return f with { Where = part.Where };
            yield break;
        }

        // Line numbers start at 1.
        int n = 0;
        foreach (var line in File.ReadLines(file))
        {
            n++;
            foreach (var f in ScanLine(file, n, line)) yield return f;
        }
    }

    /// <summary>
    /// Reports findings in a fixed order (IBAN, card, e-mail, credential, key, phone), not in their
    /// order within the line, and does not merge matches of different patterns.
    /// </summary>
    public static IEnumerable<Finding> ScanLine(string file, int lineNo, string line)
    {
        foreach (Match m in IbanRx.Matches(line))
            if (IsValidIban(m.Value)) yield return new Finding(file, lineNo, FindingKind.Iban, Mask(m.Value));

        foreach (Match m in CardRx.Matches(line))
            if (IsValidCard(m.Value)) yield return new Finding(file, lineNo, FindingKind.CreditCard, Mask(m.Value));

        foreach (Match m in EmailRx.Matches(line))
            yield return new Finding(file, lineNo, FindingKind.Email, m.Value);

        foreach (Match m in CredRx.Matches(line))
        {
            var label = m.Groups[1].Value;
            // The preview shows only the keyword, so "password: hunter22" becomes "password =
            // ****".
            yield return new Finding(file, lineNo, FindingKind.Credential, label + " = ****");
        }

        if (KeyRx.IsMatch(line))
            yield return new Finding(file, lineNo, FindingKind.PrivateKey, "Privater Schlüssel (PEM)");

        // The lookarounds keep the pattern from matching inside a longer digit run, or in a group
        // of a spaced IBAN or card number. The prefix may be +49, 0049 or a single 0.
        foreach (Match m in PhoneRx.Matches(line))
            yield return new Finding(file, lineNo, FindingKind.Phone, Mask(m.Value));
    }

    /// <summary>
    /// Findet alle sensiblen Stellen in einem Text – Position und Länge in der
    /// Zeichenfolge wie sie geliefert wird.
    /// </summary>
    public static IEnumerable<(int Start, int Length, FindingKind Kind)> Matches(
        string text, IReadOnlySet<FindingKind> kinds)
    {
        // Results are grouped by kind rather than sorted by position. Only the kinds tested here
        // are looked for.
        if (kinds.Contains(FindingKind.Iban))
            foreach (Match m in IbanRx.Matches(text))
                if (IsValidIban(m.Value))
                    yield return (m.Index, m.Length, FindingKind.Iban);

        if (kinds.Contains(FindingKind.CreditCard))
            foreach (Match m in CardRx.Matches(text))
                if (IsValidCard(m.Value))
                    yield return (m.Index, m.Length, FindingKind.CreditCard);

        if (kinds.Contains(FindingKind.Email))
            foreach (Match m in EmailRx.Matches(text))
                yield return (m.Index, m.Length, FindingKind.Email);

        if (kinds.Contains(FindingKind.Phone))
            foreach (Match m in PhoneRx.Matches(text))
                yield return (m.Index, m.Length, FindingKind.Phone);

        if (kinds.Contains(FindingKind.Credential))
            foreach (Match m in CredRx.Matches(text))
                yield return (m.Index, m.Length, FindingKind.Credential);
    }

    // — Prüfziffern – dämpft Fehlalarme gewaltig ——————————————————

    /// <summary>IBAN-Prüfsumme (Mod 97).</summary>
    public static bool IsValidIban(string iban)
    {
        // Blanks are removed before the length check, so the 15 to 34 limit counts only letters
        // and digits.
        var s = iban.Replace(" ", "").ToUpperInvariant();
        if (s.Length is < 15 or > 34) return false;
        // Moving the first four characters to the end and reading letters as two-digit numbers
        // (A=10 … Z=35, e.g. 'D' → 13) follows the mod 97 rule. The running remainder keeps every
        // step well inside a long.
        var rearr = s[4..] + s[..4];
        long rem = 0;
        foreach (var ch in rearr)
        {
            if (char.IsDigit(ch)) rem = (rem * 10 + (ch - '0')) % 97;
            else if (ch is >= 'A' and <= 'Z') rem = (rem * 100 + (ch - 'A' + 10)) % 97;
            else return false;
        }
        // A valid IBAN leaves remainder 1.
        return rem == 1;
    }

    /// <summary>Luhn-Prüfung für Kartennummern.</summary>
    public static bool IsValidCard(string value)
    {
        // The digits are collected from the whole match, so blanks and hyphens between groups are
        // ignored.
        var digits = value.Where(char.IsDigit).Select(c => c - '0').ToArray();
        if (digits.Length is < 13 or > 19) return false;
        // Such numbers can pass the Luhn sum, for example all zeros give a sum of 0.
        if (digits.Distinct().Count() == 1) return false; // „1111 1111 1111 1111“ ist kein Treffer

        int sum = 0; bool alt = false;
        // From the right, every second digit is doubled and 9 is subtracted when the result
        // exceeds 9. For "4111 1111 1111 1111", the seven doubled 1s give 14, the leading 4
        // doubled gives 8, and the eight undoubled 1s give 8. The sum of 30 is divisible by 10, so
        // the number is valid.
        for (int i = digits.Length - 1; i >= 0; i--)
        {
            var d = digits[i];
            if (alt) { d *= 2; if (d > 9) d -= 9; }
            sum += d; alt = !alt;
        }
        return sum % 10 == 0;
    }

    /// <summary>Gefundenen Wert in der Anzeige unkenntlich machen.</summary>
    private static string Mask(string v)
    {
        var t = v.Trim();
        if (t.Length <= 6) return new string('*', t.Length);
        // Keeps the first four and the last two characters, and inner blanks count as masked
        // characters. For example, "0171 2345678" (12 characters) becomes "0171******78", and
        // values of six characters or fewer become stars only.
        return t[..4] + new string('*', t.Length - 6) + t[^2..];
    }
}
