/*
 * Lets any value, even a null reference, call Serializer.ToJson as value.ToJson().
 */
namespace Shared.Utility.Json
{
    public static class JsonExtensions
    {
        public static string ToJson<T>(this T value)
        {
            return Serializer.ToJson(value);
        }
    }
}
