using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElneZo.SupportAssist.Core.Util;

/// <summary>
/// Shared JSON settings: property names are matched case-insensitively on read, nulls are skipped on write.
/// </summary>
public static class JsonUtil
{
    public static JsonSerializerOptions SerializerOptions { get; } = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, SerializerOptions);
}
