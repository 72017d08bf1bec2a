/*
 * Bundles the settings manager, secure storage and platform tools it is given, so session code can
 * reach them through one object; it keeps the references and creates nothing.
 */
using Shared.Client.App.Interfaces;

namespace Shared.Client.App.Configuration;

/// <summary>
/// The app-wide services a session works with.
/// </summary>
public class AppConfiguration
{
    public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage, IPlatformTools platformTools)
    {
        SettingsManager = settingsManager;
        SecureStorage = secureStorage;
        PlatformTools = platformTools;
    }

    public ISettingsManager SettingsManager { get; }

    public ISecureStorage SecureStorage { get; }

    public IPlatformTools PlatformTools { get; }
}
