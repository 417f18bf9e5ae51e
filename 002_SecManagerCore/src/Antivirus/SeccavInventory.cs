/*
 * Records describing a signature feed: single database files, line counts per file extension, and
 * the result of an update. Kinds groups extensions into named signature categories, whose totals
 * come from Count.
 */
namespace SecManager.Core.Antivirus;

/// <summary>Eine Signatur-Datenbank (.cvd/.cld) aus dem Feed.</summary>
public sealed record SeccavDb(string Name, int Version, DateTime BuildTime, int Signatures,
                              bool ChecksumOk, string File);

/// <summary>Was in der Datenbank eines Feeds steckt (Zeilen je Dateiendung).</summary>
public sealed record SeccavInventory(string Db, IReadOnlyDictionary<string, int> LinesByExt)
{
    /// <summary>Signaturen je Typ.</summary>
    public static readonly (string Key, string Title, string[] Exts)[] Kinds =
    [
        ("hash", "Hash-Signaturen", new[] { ".hdb", ".hsb" }),
        ("pattern", "Muster-Signaturen", new[] { ".ndb" }),
        ("logic", "Logische Signaturen", new[] { ".ldb" }),
        ("pe", "PE-Signaturen (Abschnitts-Hashes)", new[] { ".mdb", ".msb" }),
        ("allow", "Ausnahmen (Fehlalarme)", new[] { ".fp", ".sfp" }),
    ];

    /// <summary>
    /// Adds the line counts of the given extensions, each looked up as given and counted as zero
    /// when absent, so Count(".hdb", ".hsb") with only ".hdb" at 100 gives 100.
    /// </summary>
    public int Count(params string[] exts) => exts.Sum(e => LinesByExt.GetValueOrDefault(e, 0));
}

/// <summary>Ergebnis eines Feed-Updates.</summary>
public sealed record SeccavUpdateResult(bool Ok, string Message,
                                        IReadOnlyList<SeccavDb> Databases, string Backend, bool Changed);
