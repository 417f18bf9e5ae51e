namespace SecManager.Core.Ai;

/// <summary>One proposed remedial step.</summary>
public sealed record ProposedAction(ActionType Type, string Target, string Rationale);

/// <summary>The steps the finding schema and the executor know; NoAction proposes nothing.</summary>
public enum ActionType { NoAction, Notify, ScanFile, QuarantineFile, TerminateProcess, BlockUsb, IsolateNetwork, BlockAddress }
