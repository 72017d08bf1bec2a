using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The user's password expires soon.
/// </summary>
public class PasswordWarningContract
{
    [JsonPropertyName("message")] public string Message { get; set; }
    [JsonPropertyName("expires")] public DateTime Expires { get; set; }
}
