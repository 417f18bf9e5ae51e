namespace SecManager.Core.Ai;

/// <summary>Ergebnis einer Ausführung – mit Rücknahmecode, falls die Maßnahme umkehrbar ist.</summary>
public sealed record ExecResult(bool Ok, string Message, string? RollbackToken = null);

/// <summary>Führt eine freigegebene Maßnahme aus (lokal: <see cref="ResponseExecutor"/>).</summary>
public interface IActionExecutor
{
    ExecResult Execute(ProposedAction action, Decision decision, bool dryRun, string approvedBy, IEnumerable<string> observedText);
}
