/*
 * Looks up the file's SHA-256, then its SHA-1, then its MD5 in the signature store, each together
 * with the file length. The first name found is reported as a definitive hit with score 100.
 */
namespace SecManager.Core.Engine;
/// <summary>Definitive Treffer: exakte Hash-Signatur (Größe dient als Vorfilter).</summary>
public sealed class HashDetector(SignatureStore store) : IDetector
{
    public IEnumerable<Detection> Inspect(FileContext ctx)
    {
        var name = store.Lookup(ctx.Sha256, ctx.Length)
                ?? store.Lookup(ctx.Sha1, ctx.Length)
                ?? store.Lookup(ctx.Md5, ctx.Length);
        if (name is not null) yield return new Detection("Signatur", name, 100, Definitive: true);
    }
}
