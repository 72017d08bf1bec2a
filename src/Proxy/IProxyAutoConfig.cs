namespace Shared.Proxy;

/// <summary>
/// Reads and writes the operating system's proxy settings for the user.
/// </summary>
public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();

    void SetOsProxyConfig(OsProxyConfig config);
}
