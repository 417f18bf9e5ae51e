namespace SecManager.Core.Response;

/// <summary>
/// Request/response records exchanged with the elevated helper.
/// </summary>
public sealed record ElevatedRequest(string Action, Dictionary<string, string> Args);
/// <summary>
/// The reply to an ElevatedRequest: a success flag plus message text.
/// </summary>
public sealed record ElevatedResult(bool Ok, string Message);

/// <summary>Führt eine Anfrage mit Administratorrechten aus (<see cref="SelfElevatingRunner"/>).</summary>
public interface IElevatedRunner
{
    bool IsElevated { get; }
    ElevatedResult Run(ElevatedRequest request);
}
