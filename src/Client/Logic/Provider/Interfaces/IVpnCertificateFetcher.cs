namespace Shared.Client.Logic.Provider.Interfaces;

public interface IVpnCertificateFetcher
{
    /// <summary>
    /// The VPN certificate (PEM) the controller issued for the request, or null.
    /// </summary>
    string SignVpnCertificate(string rsaPublicKey);
}
