using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Resources;

namespace Shared.Client.App;

/// <summary>
/// The client's settings as the UI sees them. Starts from the stored settings; StatusProvider
/// writes changes back through the settings manager.
/// </summary>
public class AppSettings
{
    public AppSettings(ClientType clientType, Setup setup, ISettingsManager settingsManager)
    {
        ClientType = clientType;
        Setup = setup;
        AutoStart = settingsManager.AutoStart;
        AutoSaml = settingsManager.AutoSaml;
        PinCaching = settingsManager.PinCaching;
        NoIntroMessage = settingsManager.NoIntroMessage;
    }

    public ClientType ClientType { get; }

    [JsonIgnore]
    public Setup Setup { get; }

    /// <summary>
    /// Made anew at each start; the UI's password is kept encrypted with it while it is in memory.
    /// </summary>
    [JsonIgnore]
    public byte[] CryptoKey { get; } = RandomNumberGenerator.GetBytes(32);

    public bool AutoStart { get; set; }

    public bool AutoSaml { get; set; }

    public bool PinCaching { get; set; }

    public bool NoIntroMessage { get; set; }

    public string BrowserHost { get; set; }

    /// <summary>
    /// The language the UI last asked for (setLocale); it lasts while the service runs.
    /// </summary>
    public string Locale => I18NHelper.Language.Name;

    public SwitchingProfileInformation LastProfileSwitch { get; set; } = new();

    public UpdateClientData UpdateClientData { get; } = new();
}
