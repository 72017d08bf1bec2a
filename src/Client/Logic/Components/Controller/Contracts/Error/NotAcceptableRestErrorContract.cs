using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// The body of a 406 answer: the controller does not speak this client's API version.
/// </summary>
public class NotAcceptableRestErrorContract
{
    [JsonPropertyName("message")] public string Message { get; set; }

    /// <summary>
    /// An empty contract when the body is missing or not this JSON.
    /// </summary>
    public static NotAcceptableRestErrorContract FromBody(string body)
    {
        try
        {
            return string.IsNullOrEmpty(body) ? new() : Serializer.ToObject<NotAcceptableRestErrorContract>(body) ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }
}
