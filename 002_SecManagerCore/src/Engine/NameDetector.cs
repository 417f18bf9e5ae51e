/*
 * Checks only the file-name part of the path for two disguises: a document or image extension
 * followed by an executable or script extension, and a right-to-left override character.
 */
using System.Text.RegularExpressions;
namespace SecManager.Core.Engine;
/// <summary>Täuschungsmerkmale im Dateinamen.</summary>
public sealed partial class NameDetector : IDetector
{
    /// <summary>
    /// Anchored at the end and case-insensitive, so "Report.PDF .exe" matches through \s*, while
    /// "report.exe.pdf" does not.
    /// </summary>
    [GeneratedRegex(@"\.(pdf|docx?|xlsx?|pptx?|jpe?g|png|gif|txt|zip)\s*\.(exe|scr|com|bat|cmd|js|jse|vbs|vbe|hta|lnk|ps1)$",
        RegexOptions.IgnoreCase)]
    private static partial Regex DoubleExt();

    public IEnumerable<Detection> Inspect(FileContext ctx)
    {
        var file = Path.GetFileName(ctx.Name);
        if (DoubleExt().IsMatch(file))
            yield return new Detection("Name", "Doppelte Dateiendung (Tarnung als Dokument)", 45, false);
        if (file.Contains('\u202E'))  // RLO: Text ab diesem Zeichen ist umgekehrt angezeigt
            yield return new Detection("Name", "Unicode-Umkehrzeichen im Dateinamen (Endungs-Tarnung)", 60, false);
    }
}
