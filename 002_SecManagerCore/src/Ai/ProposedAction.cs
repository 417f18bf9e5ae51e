namespace SecManager.Core.Ai;

/// <summary>One proposed remedial step (SPEC section 10.5).</summary>
public sealed record ProposedAction(ActionType Type, string Target, string Rationale);
