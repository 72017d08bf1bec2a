/*
 * A serializable description of this device. Its JSON names match the commands DeviceClaimsHandler
 * reads. ToString lists the identifying fields for logs but leaves out Browser, which is held as
 * object and serialized by its runtime type.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// This device as it introduces itself to the controller at sign-in.
/// </summary>
public class DeviceInfo
{
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; }
    [JsonPropertyName("hostname")] public string Hostname { get; set; }
    [JsonPropertyName("os")] public string OperatingSystem { get; set; }
    [JsonPropertyName("osVersion")] public string OsVersion { get; set; }
    [JsonPropertyName("clientVersion")] public string ClientVersion { get; set; }
    [JsonPropertyName("locale")] public string Locale { get; set; }
    [JsonPropertyName("browser")] public object Browser { get; set; }

    public override string ToString() =>
        $"DeviceId: {DeviceId}, Hostname: {Hostname}, OS: {OperatingSystem} {OsVersion}, Client: {ClientVersion}, Locale: {Locale}";
}
