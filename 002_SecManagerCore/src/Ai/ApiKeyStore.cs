/*
 * Keeps one API key in a single file, wrapped with Secret.Protect on write and unwrapped on read.
 * Has is true when reading yields a non-empty key, and an IOException while reading yields an
 * empty key.
 */
using SecManager.Core.Util;

namespace SecManager.Core.Ai;

/// <summary>Hält den Anthropic-Schlüssel geschützt auf Platte.</summary>
public sealed class ApiKeyStore
{
    public ApiKeyStore(string path) => _path = path;
    private string _path;

    public bool Has => Get().Length > 0;

    public void Set(string key)
    {
        key = key.Trim();
        // The trimmed key must be 20 to 300 characters long, with no whitespace or control
        // characters inside.
        if (key.Length is < 20 or > 300 || key.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            throw new ArgumentException("Der Schlüssel hat kein gültiges Format.");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
        System.IO.File.WriteAllText(_path, Secret.Protect(key));
    }

    public string Get()
    {
        try { return Secret.Unprotect(System.IO.File.ReadAllText(_path)); }
        catch (System.IO.IOException) { return ""; }
    }

    public void Clear()
    {
        try { System.IO.File.Delete(_path); }
        catch (System.IO.IOException) { }
    }
}
