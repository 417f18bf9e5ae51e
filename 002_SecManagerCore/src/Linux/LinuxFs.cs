/*
 * Provides file helpers used by the collectors: reading text, hashing files, listing directories
 * and locating the home directory. ReadText and Files turn I/O and access errors into null or an
 * empty result, while Sha256 lets exceptions reach the caller.
 */
namespace SecManager.Core.Linux;

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;

static class LinuxFs
{
    public static string ReadText(string path)
    {
        try
        {
            // Null covers a missing path as well as the I/O and access errors caught below. Any
            // other exception propagates.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>SHA-256 einer Datei.</summary>
    public static string Sha256(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
        byte[] digest = SHA256.HashData(stream);
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    public static IEnumerable<string> Files(string dir, string pattern)
    {
        try
        {
            // The listing is non-recursive. A missing directory gives an empty sequence, as do I/O
            // and access errors.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern) : [];
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return [];
        }
    }

    public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
}
