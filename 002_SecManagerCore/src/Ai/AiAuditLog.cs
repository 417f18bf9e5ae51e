using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SecManager.Core.Ai;

public sealed record AuditEntry(long Seq, DateTime TimeUtc, string Kind, string Data, string PrevHash, string Hash);

/// <summary>Append-only Audit-Log mit Hash-Kette (analog App-INTEGRITY-Designs): jeder Eintrag
///  referenziert den Hash des vorherigen; manipulierte, gelöschte oder umsortierte Zeilen fallen
///  in <see cref="Verify"/> auf. JSONL, UTC-ISO-Zeiten. TOKEN aus aiSettings.json sind hier tabu.</summary>
public sealed class AiAuditLog
{
    /// <summary>
    /// PrevHash of the entry with Seq 1.
    /// </summary>
    public const string Genesis = "0000000000000000";
    private readonly object _lock = new();
    private readonly Func<DateTime> _now;
    public string Path { get; }

    public AiAuditLog(string path, Func<DateTime>? now = null) { Path = path; _now = now ?? (() => DateTime.UtcNow); }

    /// <summary>
    /// The hash is the first 32 hex characters of SHA-256 over seq, ISO round-trip time, kind, data
    /// and prev. Changing this format or the length invalidates every existing log.
    /// </summary>
    public static string ComputeHash(long seq, DateTime t, string kind, string data, string prev)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{seq}|{t:O}|{kind}|{data}|{prev}"))).Substring(0, 32);

    public AuditEntry Append(string kind, object data)
    {
        lock (_lock)
        {
            // Seq and PrevHash are read from the file under the lock, so appends from this
            // instance cannot fork the chain.
            var last = ReadAll().LastOrDefault();
            var seq = (last?.Seq ?? 0) + 1;
            var prev = last?.Hash ?? Genesis;
            var t = _now();
            var json = JsonSerializer.Serialize(data);
            var entry = new AuditEntry(seq, t, kind, json, prev, ComputeHash(seq, t, kind, json, prev));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            try { File.AppendAllText(Path, JsonSerializer.Serialize(entry) + Environment.NewLine); }
            catch (IOException) { } // Protokollieren darf die Nutzung nicht kippen
            return entry;
        }
    }

    public List<AuditEntry> ReadAll()
    {
        var list = new List<AuditEntry>();
        if (!File.Exists(Path)) return list;
        foreach (var line in File.ReadLines(Path))
        {
            // An unparseable line stays in the list as a Seq -1 placeholder, so Verify can report
            // where it sits instead of skipping it.
            try { var e = JsonSerializer.Deserialize<AuditEntry>(line); if (e != null) list.Add(e); }
            catch (JsonException) { list.Add(new AuditEntry(-1, default, "corrupt", "", "", "")); }
        }
        return list;
    }

    /// <summary>null = Kette komplett und unverändert; sonst die fehlerhafte Seq.</summary>
    public long? Verify()
    {
        var all = ReadAll();
        AuditEntry? prev = null;
        foreach (var e in all)
        {
            // A corrupt line is reported as the seq it should have had: the previous seq + 1, or 1
            // at the start.
            if (e.Seq < 0) return (prev?.Seq ?? 0) + 1;
            if (e.Hash != ComputeHash(e.Seq, e.TimeUtc, e.Kind, e.Data, e.PrevHash)) return e.Seq;
            // A gap, duplicate or reordering breaks either seq continuity or the PrevHash link.
            if (prev != null && (e.Seq != prev.Seq + 1 || e.PrevHash != prev.Hash)) return e.Seq;
            // Only Seq 1 is tied to Genesis; after a purge, the first kept entry starts the check
            // without a link.
            if (prev == null && e.Seq == 1 && e.PrevHash != Genesis) return e.Seq;
            prev = e;
        }
        return null;
    }

    /// <summary>Löscht Einträge älter als <paramref name="retentionDays"/> (rechtliches Lösch-Gegenstück).</summary>
    public int Purge(int retentionDays)
    {
        lock (_lock)
        {
            var all = ReadAll();
            // Entries exactly at the limit are kept, e.g. with 30 days, an entry from exactly 30
            // days ago survives.
            var limit = _now().AddDays(-retentionDays);
            var keep = all.Where(e => e.TimeUtc >= limit).ToList();
            var removed = all.Count - keep.Count;
            if (removed == 0) return 0;
            // Kette ist damit bewusst nicht mehr bis Genesis prüfbar – Verify meldet ab dem ersten
            // behaltenen Eintrag keine Alt-Löschungen.
            File.WriteAllLines(Path, keep.Select(e => JsonSerializer.Serialize(e)));
            return removed;
        }
    }

    /// <summary>
    /// The export is tab-separated and leaves out Hash and PrevHash.
    /// </summary>
    public string Export() => string.Join(Environment.NewLine,
        ReadAll().Select(e => $"{e.Seq}\t{e.TimeUtc:u}\t{e.Kind}\t{e.Data}"));
}
