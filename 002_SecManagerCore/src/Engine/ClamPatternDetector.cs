/*
 * Reads the start of the file, up to the pattern store's scan limit, into a pooled buffer and
 * hands that buffer to the frozen pattern set for matching. It returns nothing if the patterns are
 * not frozen or hold no NDB, LDB or section entries. The stream position is put back after
 * reading, and the rented buffer is returned to the pool in a finally block.
 */
using System.Buffers;

namespace SecManager.Core.Engine;

/// <summary>
/// Detektor für ClamAV-Muster: Musterscan über die ersten 64 MiB der Datei.
/// </summary>
public sealed class ClamPatternDetector : IDetector
{
    private readonly SignatureStore _store;

    public ClamPatternDetector(SignatureStore store) => _store = store;

    public IEnumerable<Detection> Inspect(FileContext ctx)
    {
        var patterns = _store.Patterns;
        if (!patterns.Frozen ||
            (patterns.NdbCount == 0 && patterns.LdbCount == 0 && patterns.SectionCount == 0))
            return [];
        int len = (int)Math.Min(ctx.Length, PatternStore.MaxScanBytes);
        // Rent may hand back a larger array, so only the `read` count is passed on. Math.Max keeps
        // the request at 16 or more even for an empty file.
        byte[] buf = ArrayPool<byte>.Shared.Rent(Math.Max(len, 16));
        try
        {
            // Von vorn lesen, anschließend ursprüngliche Position wiederherstellen.
            var stream = ctx.Stream;
            long saved = stream.Position;
            int read = 0;
            try
            {
                stream.Position = 0;
                // Read can return fewer bytes than asked, so the loop repeats until len is reached
                // or the stream ends early.
                while (read < len)
                {
                    int n = stream.Read(buf, read, len - read);
                    if (n == 0) break;
                    read += n;
                }
            }
            finally { stream.Position = saved; }
            return patterns.Inspect(buf, read, ctx);
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }
}
