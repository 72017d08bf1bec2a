/*
 * UiSettings is empty. UiSettingsChanged serializes type and value, and omits each one when it
 * holds its default, 0 or false.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types;

public class UiSettings
{

}

public class UiSettingsChanged
{
    [JsonPropertyName("type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Type;

    [JsonPropertyName("value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Value;
}
