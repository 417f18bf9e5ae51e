using System.Security.Cryptography;
using System.Text.Json;

namespace SecManager.Core.Licensing;

/// <summary>Anzeige- und Freigabedaten einer Stufe.</summary>
public sealed record TierInfo(string Id, string Name, string Price, string Audience,
                              string[] Features, string[] NotIncluded);
