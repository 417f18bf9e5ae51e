using System.Text.Json;
using SecManager.Core;
using SecManager.Core.Backup;
using SecManager.Core.Events;

namespace SecManager.Tests.Backup;

/// <summary>A source folder, a target and a data folder, the service as a caller joins it, and a
/// clock the test moves (ten days back, so files made now count as newer than any generation).</summary>
internal sealed class BackupRig : IDisposable
{
    public readonly TempDir T = new();
    public readonly AppSettings Settings = new();
    public readonly EventLog Log;
    public readonly BackupService Service;
    public DateTime Now = DateTime.UtcNow.AddDays(-10);
    public Action? OnClock;

    public BackupRig()
    {
        Directory.CreateDirectory(T["docs"]);
        Settings.Backup.Sources.Add(T["docs"]);
        Settings.Backup.TargetDir = T["target"];
        Log = new EventLog(T["data/events.jsonl"]);
        Service = new BackupService(() => Settings, Log, T["data"], now: () => { OnClock?.Invoke(); return Now; });
    }

    public string Src(string rel) => T["docs/" + rel];

    /// <summary>One generation, then the clock moves on an hour.</summary>
    public async Task<BackupGeneration> Run(string kind = "manual")
    {
        var g = await Service.RunAsync(kind);
        Now = Now.AddHours(1);
        return g!;
    }

    public string Gen(string id, string rel = "") => Path.Combine(Service.TargetRoot, "gen-" + id, rel);

    public BackupManifest Manifest(string id) => JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(Gen(id, "manifest.json")))!;

    /// <summary>Overwrites a stored copy (they are kept read-only).</summary>
    public void Damage(string path, string text)
    {
        File.SetAttributes(path, FileAttributes.Normal);
        File.WriteAllText(path, text);
    }

    public void Dispose() { Service.Dispose(); T.Dispose(); }
}

internal sealed class ListSink : IBackupMetadataSink
{
    public readonly List<string> Json = new();
    public void Publish(string json) => Json.Add(json);
}
