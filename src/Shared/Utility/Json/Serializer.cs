using System.Text.Json;

namespace Shared.Utility.Json;

/// <summary>
/// System.Text.Json with shared options. Property names are written as declared, so wire names
/// come from [JsonPropertyName].
/// </summary>
public static class Serializer
{
    private static readonly JsonSerializerOptions _defaultJson = new();

    public static JsonSerializerOptions IndentedJson { get; } = new() { WriteIndented = true };

    /// <summary>
    /// Serializes by the value's runtime type; null gives "null".
    /// </summary>
    public static string ToJson(this object value, JsonSerializerOptions options = null)
    {
        return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options ?? _defaultJson);
    }

    public static T ToObject<T>(this string json)
    {
        return JsonSerializer.Deserialize<T>(json, _defaultJson);
    }
}
