/*
 * Scrub cleans free text: known secret shapes and keyword assignments become fixed markers, and
 * URL queries are cut. E-mail and IPv4 addresses, user-profile folder names and the local user,
 * machine and domain names become tokens. A token is its kind plus the first 8 hex digits of an
 * HMAC-SHA256 over kind and lowercased value under the instance key, so equal values get equal
 * tokens. Token stores token→original in _back under _lock, and Resolve restores only tokens made
 * earlier by the same instance.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SecManager.Core.Ai;

/// <summary>Lokaler Nutzungskontext, um eigene Namen/Maschinen zu erkennen.</summary>
public sealed record LocalContext(string UserName, string MachineName, string Domain)
{
    public static LocalContext Current() => new(
        Environment.UserName, Environment.MachineName, Environment.UserDomainName);
}

/// <summary>
/// Entfernt personenbezogene Angaben, bevor ein Ereignis den Arbeitsplatz verlässt.
/// Der Schlüssel bleibt lokal. Die Tabelle Token→Wert verlässt das System nie.
/// </summary>
public sealed class Pseudonymizer
{
    private readonly byte[] _key;
    private readonly LocalContext _ctx;
    private readonly Dictionary<string, string> _back = new();
    private readonly object _lock = new();

    public Pseudonymizer(byte[] key, LocalContext ctx)
    {
        // NewKey yields 32 bytes, which passes this 16-byte minimum.
        if (key.Length < 16) throw new ArgumentException("Schlüssel zu kurz.");
        _key = key;
        _ctx = ctx;
    }

    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(32);

    private string Token(string kind, string value)
    {
        var raw = System.Security.Cryptography.HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(kind + "|" + value.ToLowerInvariant()));
        var token = $"{kind}-{Convert.ToHexString(raw)[..8]}";
        // A later value with different casing but the same token overwrites the stored original.
        lock (_lock) _back[token] = value;
        return token;
    }

    private static readonly Regex Email = new(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);
    private static readonly Regex Ipv4 = new(@"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b", RegexOptions.Compiled);
    private static readonly Regex UrlQuery = new(@"(https?://[^\s?#]+)[?#]\S*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Secret = new(@"\b(?:sk-[A-Za-z0-9_\-]{16,}|eyJ[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{10,}|(?:AKIA|ghp_|xox[bp]-)[A-Za-z0-9\-]{12,})", RegexOptions.Compiled);
    private static readonly Regex Assign = new(@"(?i)\b(password|passwort|pwd|token|secret|apikey|api_key)\s*[=:]\s*\S+", RegexOptions.Compiled);
    private static readonly Regex UserPath = new(@"(?i)([A-Z]:\\Users\\)([^\\/\s""']+)", RegexOptions.Compiled);

    /// <summary>Bereinigt Freitext: Geheimnisse, personenbezogene Kennungen, eigene Namen; begrenzt die Länge.</summary>
    public string Scrub(string? text, int maxLength = 600)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Cutting to twice maxLength before the regexes limits their work, because replacements
        // change the length; the final cut happens at the end.
        var s = text.Length > maxLength * 2 ? text[..(maxLength * 2)] : text;

        s = Secret.Replace(s, "[GEHEIM]");
        // Only the keyword is kept, and the separator becomes "=", so "pwd: x" turns into
        // "pwd=[GEHEIM]".
        s = Assign.Replace(s, m => m.Groups[1].Value + "=[GEHEIM]");
        s = UrlQuery.Replace(s, "$1?[ENTFERNT]");
        s = Email.Replace(s, m => Token("MAIL", m.Value));
        s = Ipv4.Replace(s, m => Token("IP", m.Value));
        // Only the folder name after the drive's Users folder is tokenized; the prefix stays
        // readable.
        s = UserPath.Replace(s, m => m.Groups[1].Value + Token("USR", m.Groups[2].Value));

        // The user name uses the same USR kind as profile folders, so the same name in a path and
        // in plain text gets one token.
        s = Literal(s, _ctx.UserName, "USR");
        s = Literal(s, _ctx.MachineName, "HOST");
        // The domain pass is skipped when the domain equals the machine name, which the previous
        // pass already replaced.
        if (!string.Equals(_ctx.Domain, _ctx.MachineName, StringComparison.OrdinalIgnoreCase))
            s = Literal(s, _ctx.Domain, "DOM");

        // All control characters except tab and newline are dropped, carriage returns included.
        s = new string(s.Where(c => !char.IsControl(c) || c is '\t' or '\n').ToArray());
        // Text over the limit becomes maxLength characters plus the ellipsis.
        return s.Length > maxLength ? s[..maxLength] + "…" : s;
    }

    private string Literal(string s, string value, string kind)
    {
        // Blank or one-character values are skipped, since they would match almost anywhere.
        if (string.IsNullOrWhiteSpace(value) || value.Length < 2) return s;
        // The lookarounds stop matches inside longer words or hyphenated names. The token is built
        // from the configured value, not from the matched casing.
        return Regex.Replace(s, @"(?<![\w\-])" + Regex.Escape(value) + @"(?![\w\-])",
            _ => Token(kind, value), RegexOptions.IgnoreCase);
    }

    /// <summary>Setzt Token in der Antwort wieder in Klartext ein (nur lokal sichtbar).</summary>
    public string Resolve(string text)
    {
        // Only the five kinds with uppercase hex are recognised, and unknown tokens stay as they
        // are.
        lock (_lock)
            return Regex.Replace(text, @"\b(?:USR|HOST|DOM|MAIL|IP)-[0-9A-F]{8}\b",
                m => _back.TryGetValue(m.Value, out var v) ? v : m.Value);
    }
}
