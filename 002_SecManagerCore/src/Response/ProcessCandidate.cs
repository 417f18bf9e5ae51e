namespace SecManager.Core.Response;

/// <summary>Ein verdächtiger Prozess aus der Suche.</summary>
public sealed record ProcessCandidate(int Pid, string Name, string? Path, DateTime Started, double WriteKBps, string Reason);
