/*
 * Immutable record pairing an AI outcome and message with an optional proposal.
 */
namespace SecManager.Core.Ai;

public sealed record AnalysisOutcome(AiOutcome Outcome, string Message, Proposal? Proposal);
