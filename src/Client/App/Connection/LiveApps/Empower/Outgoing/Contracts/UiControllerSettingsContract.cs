using System.Text.Json.Serialization;
using Shared.Base.Utility;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The client settings the controller decides, as the UI reads them: a setting that is not
/// Undefined is forced by the controller and the UI shows it as locked.
/// </summary>
public class UiControllerSettingsContract
{
    [JsonPropertyName("autoStart")] public Toggle AutoStart { get; set; }
    [JsonPropertyName("keepMeSignedIn")] public Toggle KeepMeSignedIn { get; set; }
    [JsonPropertyName("samlAutoSignIn")] public Toggle SamlAutoSignIn { get; set; }

    /// <summary>
    /// No settings from the controller give null.
    /// </summary>
    public static UiControllerSettingsContract FromControllerSettings(ControllerDefinedClientSettings settings)
    {
        if (settings == null)
        {
            return null;
        }

        return new UiControllerSettingsContract
        {
            AutoStart = settings.AutoStart,
            KeepMeSignedIn = settings.KeepMeSignedIn,
            SamlAutoSignIn = settings.SamlAutoSignIn
        };
    }
}
