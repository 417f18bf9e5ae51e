/*
 * Holds a finding with its fixed list of action decisions, a short random ID, the creation time
 * and the expiry; Status is the only property with a setter.
 */
namespace SecManager.Core.Ai;

/// <summary>Pending first: a new proposal is pending.</summary>
public enum ProposalStatus { Pending, Executed, Rejected, Expired }

/// <summary>
/// Eine eingefrorene Maßnahmenliste.
/// </summary>
public sealed class Proposal
{
    public required Finding Finding { get; init; }
    public required List<ActionDecision> Decisions { get; init; }
    public string Id { get; init; } = Guid.NewGuid().ToString("N").Substring(0, 8);
    public DateTime Created { get; init; } = DateTime.Now;
    public DateTime Expires { get; init; }
    public ProposalStatus Status { get; set; }
    public List<string> Results { get; } = new();

    internal List<string> ObservedText { get; init; } = new();

    /// <summary>
    /// Expiry is strict: at exactly Expires the proposal is not yet expired.
    /// </summary>
    public bool IsExpired(DateTime now) => now > Expires;
}
