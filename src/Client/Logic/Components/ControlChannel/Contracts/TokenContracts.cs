using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The token with this id should be renewed within TimeLeft seconds.
/// </summary>
public class TokenRenewalNotificationContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("timeLeft")] public int TimeLeft { get; set; }
}

public class TokenRevocationContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("reason")] public string Reason { get; set; }
    [JsonPropertyName("timeLeft")] public int TimeLeft { get; set; }
}

public class SessionRemovedContract
{
    [JsonPropertyName("reason")] public string Reason { get; set; }
}

/// <summary>
/// The gateway asks for the client's logs; they go to the controller named by Hostname under Id.
/// </summary>
public class SendLogsContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("hostname")] public string Hostname { get; set; }
}
