/*
 * Carries a gateway call's outcome; Ok requires the Ok outcome plus a non-null Finding.
 */
namespace SecManager.Core.Ai;

public enum AiOutcome { Ok, Disabled, Error, BudgetExceeded, RateLimited, Invalid, Refused }

public sealed record GatewayResult(AiOutcome Outcome, Finding? Finding, string? Message)
{
    public bool Ok => Outcome == AiOutcome.Ok && Finding is not null;
}
