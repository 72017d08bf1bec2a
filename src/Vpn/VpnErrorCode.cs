using System.Text.Json.Serialization;

namespace Shared.Vpn;

/// <summary>
/// Errors the VPN driver reports for a site or a request; the numbers travel as JSON-RPC error
/// codes.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<VpnErrorCode>))]
public enum VpnErrorCode
{
    None = 0,
    BadClientCertificate = 1,
    BadServerCertificate = 2,
    BadCACertificate = 3,
    ServerNameError = 4,
    CrlMissing = 5,
    CrlCertRevoked = 6,
    ConnectionFailed = 7
}

public static class VpnErrorCodeExtensions
{
    /// <summary>
    /// True when the gateway refused the client certificate, so a new VPN certificate is needed.
    /// </summary>
    public static bool IsBadClientCertificate(this VpnErrorCode code) => code == VpnErrorCode.BadClientCertificate;
}
