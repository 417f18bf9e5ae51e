using System.Text.Json;
using System.Text.Json.Serialization;

namespace SecManager.Core.Siem;

/// <summary>JSON as the monitoring and SIEM endpoints receive it: camelCase names, enums by name.</summary>
public static class SiemJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };
}
