using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json
{
    /// <summary>
    /// System.Text.Json with the project's options: property names as written on the contracts
    /// (camelCase where a contract names none), enums as strings, nulls left out.
    /// </summary>
    public static class Serializer
    {
        public static readonly JsonSerializerOptions DefaultJson = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() }
        };

        public static readonly JsonSerializerOptions IndentedJson = new(DefaultJson) { WriteIndented = true };

        public static string ToJson<T>(T value, JsonSerializerOptions options = null)
        {
            return JsonSerializer.Serialize(value, options ?? DefaultJson);
        }

        public static T ToObject<T>(string json, JsonSerializerOptions options = null)
        {
            return JsonSerializer.Deserialize<T>(json, options ?? DefaultJson);
        }
    }
}
