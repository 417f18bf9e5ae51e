/*
 * Declares device roles, decision kinds, the context inputs for a policy check, and the record
 * pairing a proposed action with its decision, reason and risk.
 */
namespace SecManager.Core.Ai;
public enum DeviceRole { Workstation, Laptop, Server, DomainController, BuildAgent, UserPC, AdminPC }
/// <summary>What PolicyEngine allows for one action.</summary>
public enum Decision { ShowOnly, Deny, UserConfirm, ApprovalRequired }
public sealed record PolicyContext(DeviceRole Role, int ActionsInLast15Min=0, bool CriticalSystem=false, int ConsistentRuns=1);
public sealed record ActionDecision(ProposedAction Action,Decision Decision,string Reason,int Risk);
