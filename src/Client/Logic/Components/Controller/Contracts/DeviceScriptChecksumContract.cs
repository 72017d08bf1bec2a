using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A device script the controller vouches for, by name and lower-case hex SHA-256 of its content.
/// </summary>
public class DeviceScriptChecksumContract
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("checksum")] public string Checksum { get; set; }

    public override string ToString() => $"{Name} ({Checksum})";
}
