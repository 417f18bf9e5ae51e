/*
 * Defines presentation profiles and keeps a list of them as indented JSON at one path. Load
 * returns an empty list when the file is missing, deserializes to null or holds malformed JSON.
 * Save writes a ".tmp" sibling, then moves it over the target.
 */
using System.Text.Json;

namespace SecManager.Core.Presentation;

public sealed class PresentationProfile
{
    public string Name { get; set; } = "Neues Profil";
    public List<string> Items { get; set; } = [];
    public bool MinimizeOtherWindows { get; set; } = true;
    public bool CheckDocumentsForSensitiveContent { get; set; } = true;
}

/// <summary>
/// Profile liegen als JSON-Datei vor und werden von dort geladen.
/// </summary>
public sealed class ProfileStore
{
    private readonly string _path;

    public ProfileStore(string path)
    {
        _path = path;
    }

    public List<PresentationProfile> Load()
    {
        if (!File.Exists(_path))
        {
            return [];
        }

        try
        {
            var text = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<List<PresentationProfile>>(text) ?? [];
        }
        catch (JsonException)
        {
            // Only malformed JSON is swallowed here; read errors from the file system still
            // propagate to the caller.
            return [];
        }
    }

    public void Save(IEnumerable<PresentationProfile> profiles)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var text = JsonSerializer.Serialize(profiles, Json);
        var temp = _path + ".tmp";
        // The target is replaced only after the full text has been written to the temporary file.
        File.WriteAllText(temp, text);
        File.Move(temp, _path, overwrite: true);
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
