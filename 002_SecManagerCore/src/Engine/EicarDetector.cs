/*
 * Reports the standard EICAR test string as a definitive hit. It checks only files of 1 to 4096
 * bytes, decodes their head as Latin-1 and searches it with an exact ordinal comparison.
 */
using System.Text;
namespace SecManager.Core.Engine;
/// <summary>Der offizielle EICAR-Test (harmlose Testdatei).</summary>
public sealed class EicarDetector : IDetector
{
    private const string Eicar = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    public IEnumerable<Detection> Inspect(FileContext ctx)
    {
        if (ctx.Length > 0 && ctx.Length <= 4096
            && Encoding.Latin1.GetString(ctx.Head).Contains(Eicar, StringComparison.Ordinal))
            yield return new Detection("Testdatei", "EICAR-Test-Signatur (harmlose Testdatei)", 100, true);
    }
}
