using Shared.Utility.Json;

namespace Shared.Extensions
{
    public static class JsonExtensions
    {
        public static string ToJson<T>(this T value)
        {
            return Serializer.ToJson(value);
        }
    }
}
