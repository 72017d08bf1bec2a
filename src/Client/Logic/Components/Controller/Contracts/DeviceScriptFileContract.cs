/*
 * JSON shapes for downloaded device scripts: a named file, and the wrapper whose data list holds
 * the files.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A downloaded device script; Content is Base64.
/// </summary>
public class DeviceScriptFileContract
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("content")] public string Content { get; set; }
}

public class DeviceScriptFilesContract
{
    /// <summary>
    /// Empty rather than null when the data field is missing.
    /// </summary>
    [JsonPropertyName("data")] public List<DeviceScriptFileContract> Data { get; set; } = new();
}
