using Shared.Debug;

namespace Shared.Proxy;

/// <summary>
/// For a system whose proxy settings are not managed: starts with no proxy and only keeps what is
/// set, so the device's changes can be read back.
/// </summary>
public class NullProxyAutoConfig : IProxyAutoConfig
{
    private OsProxyConfig _config = new();

    public OsProxyConfig GetOsProxyConfig() => _config;

    public void SetOsProxyConfig(OsProxyConfig config)
    {
        Log.Debug($"Proxy auto-config URL '{config.AutoConfigUrl}' enabled: {config.IsAutoConfigUrlEnabled}");
        _config = config;
    }
}
