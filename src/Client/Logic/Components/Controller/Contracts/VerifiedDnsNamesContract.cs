using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The payload of a signed list of controller names (plain, or as lower-case hex SHA-256) that may
/// hand out device scripts.
/// </summary>
public class VerifiedDnsNamesContract
{
    [JsonPropertyName("exp")] public long ExpirationSeconds { get; set; }
    [JsonPropertyName("names")] public List<string> Names { get; set; } = new();
    [JsonPropertyName("hashes")] public List<string> Hashes { get; set; } = new();

    [JsonIgnore] public DateTime Expiration => DateTimeOffset.FromUnixTimeSeconds(ExpirationSeconds).UtcDateTime;
}
