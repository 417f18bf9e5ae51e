namespace SecManager.Core.Policy;

/// <summary>Fehler beim Verarbeiten eines Profils.</summary>
public sealed class ProfileException : Exception
{
    /// <summary>
    /// Carries only a message, no inner exception.
    /// </summary>
    public ProfileException(string message) : base(message)
    {
    }
}
