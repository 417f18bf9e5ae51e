using System.Text;
using System.Text.RegularExpressions;

namespace SecManager.Core.Privacy;

/// <summary>Ein per OCR erkanntes Wort samt Lage auf der Seite (PDF-Punkte, von oben links).</summary>
public sealed record OcrWord(string Text, double X, double Y, double W, double H, int Line);

/// <summary>Texterkennung für PDF-Seiten ohne Textebene; stellt der Aufrufer der Bibliothek.</summary>
public interface IPdfOcr
{
    /// <summary>Sprache der Erkennung, z. B. "de".</summary>
    string Language { get; }

    /// <summary>Die erkannten Wörter einer Seite.</summary>
    IReadOnlyList<OcrWord> RecognizePage(string pdfPath, int zeroBasedPage);
}

/// <summary>
/// Aufbereitung des OCR-Textes: typische Verwechslungen werden zurückgewandelt
/// (O↔0, I/l↔1 …), aber <b>nur innerhalb von Zahlenketten</b> – Klarnamen wie
/// „Olsson“ oder „Ilse“ bleiben unangetastet.
/// </summary>
public static class OcrText
{
    private static readonly Regex IbanLike = new(
        @"\b[A-Z]{2}[0-9OIl]{2}(?:[ ]?[0-9OIl]{4}){3,7}(?:[ ]?[0-9OIl]{1,4})?\b", RegexOptions.Compiled);

    private static readonly Regex NumberLike = new(
        @"(?<![A-Za-z])(?:[0-9OIl][ -]?){13,19}(?![A-Za-z])", RegexOptions.Compiled);

    public static string Normalize(string text)
    {
        // Both patterns need at least 13 characters, so text this short cannot change.
        if (text.Length < 8) return text;
        // Replacements keep the length, so match positions found in the original text stay valid
        // in the builder, and both patterns search the unchanged text.
        var sb = new StringBuilder(text);
        foreach (Match m in IbanLike.Matches(text))
            for (int i = m.Index + 2; i < m.Index + m.Length; i++) sb[i] = Digit(sb[i]);
        foreach (Match m in NumberLike.Matches(text))
            for (int i = m.Index; i < m.Index + m.Length; i++) sb[i] = Digit(sb[i]);
        return sb.ToString();
    }

    private static char Digit(char c) => c switch
    {
        'O' or 'o' => '0',
        'I' or 'l' or '|' => '1',
        _ => c,
    };

    /// <summary>Wörter zu Zeilen zusammenfassen – sonst zerlegt der Zeilenblick
    /// jede Tabelle in Einzelwörter und der Kontext verschwindet.</summary>
    public static IEnumerable<string> Lines(IEnumerable<OcrWord> words) =>
        words.GroupBy(w => w.Line).OrderBy(g => g.Key).Select(g =>
            Normalize(string.Join(' ', g.Select(w => w.Text))));
}
