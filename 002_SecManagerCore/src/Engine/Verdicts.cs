namespace SecManager.Core.Engine;

/// <summary>Gesamturteil einer Datei, nach Schwere geordnet.</summary>
public enum Verdict { Clean, Suspicious, Malicious }

/// <summary>Ein Detektor prüft eine Datei und meldet seine Befunde.</summary>
public interface IDetector
{
    IEnumerable<Detection> Inspect(FileContext ctx);
}

/// <summary>Ein einzelner Befund eines Detektors.</summary>
public sealed record Detection(string Detector, string Name, int Score, bool Definitive = false);

public sealed record FileVerdict(string Path, Verdict Verdict, int Score, IReadOnlyList<Detection> Detections)
{
    public string Summary => string.Join("; ", Detections.Where(d => d.Score > 0 || d.Definitive).Select(d => d.Name));
}
