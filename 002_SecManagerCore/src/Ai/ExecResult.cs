using System.Net.Sockets;

namespace SecManager.Core.Ai;

/// <summary>Ergebnis einer Ausführung – mit Rücknahmecode, falls die Maßnahme umkehrbar ist.</summary>
public sealed record ExecResult(bool Ok, string Message, string? RollbackToken = null);
