using Shared.Debug;

namespace Shared.Proxy;

/// <summary>
/// The operating system's proxy settings for the user: a proxy auto-config URL, the HTTP proxy and
/// the hosts that bypass proxies (semicolon-separated, "&lt;local&gt;" for local names).
/// </summary>
public class OsProxyConfig
{
    public string AutoConfigUrl { get; set; } = string.Empty;
    public bool IsAutoConfigUrlEnabled { get; set; }
    public ProxyServer HttpProxy { get; set; } = new();
    public string ProxyOverride { get; set; } = string.Empty;
    // How many proxies (HTTP, HTTPS, FTP, SOCKS ...) the settings name.
    public int TotalProxies { get; set; }

    /// <summary>
    /// The script behind the enabled auto-config URL (http, https or file), or an empty string when
    /// there is none or it cannot be read.
    /// </summary>
    public string GetProxyAutoConfigScript()
    {
        if (!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl))
            return string.Empty;
        try
        {
            var uri = new Uri(AutoConfigUrl);
            if (uri.IsFile)
                return File.ReadAllText(uri.LocalPath);
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            return client.GetStringAsync(uri).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is UriFormatException or IOException or HttpRequestException or TaskCanceledException or UnauthorizedAccessException)
        {
            Log.Warn($"Unable to read proxy auto-config script '{AutoConfigUrl}': {e.Message}");
            return string.Empty;
        }
    }
}

public class ProxyServer
{
    public bool IsEnabled { get; set; }
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; }
}
