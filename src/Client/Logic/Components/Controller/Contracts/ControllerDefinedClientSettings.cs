using System.Text.Json.Serialization;
using Shared.Base.Utility;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Client settings the controller's policy decides; Undefined leaves the choice to the user.
/// </summary>
public class ControllerDefinedClientSettings
{
    [JsonPropertyName("autoStart")] public Toggle AutoStart { get; set; }
    [JsonPropertyName("keepMeSignedIn")] public Toggle KeepMeSignedIn { get; set; }
    [JsonPropertyName("samlAutoSignIn")] public Toggle SamlAutoSignIn { get; set; }

    public override string ToString() => $"AutoStart: {AutoStart}, KeepMeSignedIn: {KeepMeSignedIn}, SamlAutoSignIn: {SamlAutoSignIn}";
}
