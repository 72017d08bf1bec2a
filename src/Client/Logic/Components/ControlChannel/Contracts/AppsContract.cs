using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The apps of a site keyed by app id, as an app-update carries them.
/// </summary>
public class AppsContract
{
    [JsonPropertyName("apps")] public Dictionary<string, AppContract> Apps { get; set; } = new();
}

/// <summary>
/// Where an app is reached.
/// </summary>
public class AppDataContract
{
    [JsonPropertyName("url")] public string Url { get; set; }
}

/// <summary>
/// What the user can do about an unavailable app.
/// </summary>
public class AppRemedyContract
{
    [JsonPropertyName("type")] public string Type { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; }
}
