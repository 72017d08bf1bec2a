using System.Text.Json.Serialization;

namespace Shared.Client.App.Configuration;

/// <summary>
/// Timeouts in seconds, stored with the settings.
/// </summary>
public class TimeoutSettings
{
    /// <summary>
    /// How long a new connection shows as connecting while not every site is up.
    /// </summary>
    [JsonPropertyName("connectingStatusTimeout")]
    public int ConnectingStatusTimeout { get; set; } = 30;

    [JsonPropertyName("controllerConnectionTimeout")]
    public int ControllerConnectionTimeout { get; set; } = 30;

    [JsonPropertyName("deviceClaimsUpdateFrequency")]
    public int DeviceClaimsUpdateFrequency { get; set; } = 3600;
}
