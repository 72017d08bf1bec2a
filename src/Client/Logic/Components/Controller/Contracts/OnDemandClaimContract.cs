using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A device claim the controller asks the client to collect: Command says how ("runScript" runs
/// the device script named by Argument; the others read a fact of this device), Name is the
/// claim it fills.
/// </summary>
public class OnDemandClaimContract
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("command")] public string Command { get; set; }
    [JsonPropertyName("argument")] public string Argument { get; set; }

    public override string ToString() => $"{Name}: {Command} {Argument}".TrimEnd();
}
