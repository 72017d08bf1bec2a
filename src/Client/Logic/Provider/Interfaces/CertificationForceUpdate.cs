namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// A certificate update the next controller pass must make: a new VPN certificate, or a switch
/// to the next CA certificate.
/// </summary>
public enum CertificationForceUpdate
{
    NoUpdate,
    VpnCert,
    NextCaCert
}
