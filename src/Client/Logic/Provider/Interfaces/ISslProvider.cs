using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface ISslProvider
{
    RsaKeyPair GenerateKeyPair();

    /// <summary>
    /// The VPN certificate put together from the key pair and the certificate the controller
    /// signed: the certificate PEM followed by the private key PEM.
    /// </summary>
    string CreateCertificate(RsaKeyPair rsaKeyPair, string signedCertificate);
}
