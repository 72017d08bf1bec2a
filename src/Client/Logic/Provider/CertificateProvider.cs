/*
 * Holds the client's CA and VPN client certificate strings and raises an event on every assignment
 * of either. A CA certificate comes from storage when one exists. Otherwise it is fetched from the
 * controller, unless the caller requires it to be stored already, in which case the call throws. A
 * VPN certificate is reused from storage unless CertificationForceUpdate asks for a new one. A new
 * one is made by generating an RSA key pair, having the controller sign the public key, combining
 * the two and storing the result. Removal derives the storage name from the controller URL and the
 * claims token's distinguished name.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Provider;

public class CertificateProvider : ICertificateProvider
{
    private readonly ISecureStorage secureStorage;
    private readonly ITokenProvider tokenProvider;
    private readonly ISslProvider sslProvider;

    private string _caCertificate;

    private string _vpnCertificate;

    public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;

    public event CaCertificateInfoUpdated OnCaCertificateUpdated;

    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
    {
        this.secureStorage = secureStorage;
        this.tokenProvider = tokenProvider;
        this.sslProvider = sslProvider;
    }

    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
        : this(secureStorage, tokenProvider, new SslProvider())
    {
    }

    /// <summary>
    /// The setter raises OnCaCertificateUpdated on every assignment, even when the value is
    /// unchanged or null.
    /// </summary>
    public string CaCertificate
    {
        get => _caCertificate;
        set
        {
            _caCertificate = value;
            OnCaCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// When this is VpnCert, RetrieveVpnCertificate ignores a stored VPN certificate and requests a
    /// new one. A successful signing resets it to NoUpdate.
    /// </summary>
    public CertificationForceUpdate CertificationForceUpdate { get; set; }

    /// <summary>
    /// Only this class can assign it, and every assignment raises OnVpnCertificateUpdated,
    /// including the null set by CleanLoginTokens.
    /// </summary>
    public string VpnCertificate
    {
        get => _vpnCertificate;
        private set
        {
            _vpnCertificate = value;
            OnVpnCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Returns null when the certificate was found in storage, and the fetched certificate when it
    /// came from the controller. CaCertificate is set in both cases. Storage is keyed by the URL's
    /// authority, for example host and port.
    /// </summary>
    public string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher,
        ISecureStorage storage, bool throwIfNotStoredInSystem)
    {
        string caCertificate = storage.FetchCaCertificate(controllerUrl.Url.Authority, throwIfNotStoredInSystem);
        if (!string.IsNullOrEmpty(caCertificate))
        {
            Log.Info("CA certificate found in the storage for '" + controllerUrl.Url.Authority + "'.");
            CaCertificate = caCertificate;
            return null;
        }

        // With throwIfNotStoredInSystem set, an empty or missing stored certificate aborts with
        // CertificateInvalidException instead of falling back to the controller.
        if (throwIfNotStoredInSystem)
        {
            Log.Warn("No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
            throw new CertificateInvalidException(serverIsTrusted: false);
        }

        Log.Info("No CA certificate found in storage. Retrieving from controller.");
        CaCertificate = fetcher.GetCaCertificate(controllerUrl);
        return CaCertificate;
    }

    /// <summary>
    /// A 404 from the fetcher is read as no next CA certificate and is swallowed. Any other
    /// exception propagates to the caller.
    /// </summary>
    public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
    {
        try
        {
            Log.Info("Checking next CA certificate.");
            string nextCaCert = fetcher.GetNextCaCertificate();
            Log.Info("Received a next CA certificate. Storing it.");
            secureStorage.StoreNextCaCertificate(controllerUrl.Url.Authority, nextCaCert);
        }
        catch (HttpNotFoundException)
        {
            Log.Info("No next CA certificate in the system.");
        }
    }

    /// <summary>
    /// Only clears the in-memory VPN certificate and raises the update event. The copy in secure
    /// storage stays.
    /// </summary>
    public void CleanLoginTokens()
    {
        VpnCertificate = null;
    }

    /// <summary>
    /// Without an SPA key the config keeps its defaults. With one, the name falls back to the site
    /// Id when SpaKeyName is null.
    /// </summary>
    public SpaConfig GetSpa(EntitlementToken entitlementToken)
    {
        var config = new SpaConfig();

        if (entitlementToken.SiteInfo.SpaKey != null)
        {
            config.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
            config.Key = entitlementToken.SiteInfo.SpaKey;
        }

        return config;
    }

    /// <summary>
    /// Returns true when a usable certificate is set, and false only when the controller did not
    /// sign. It reads the claims token's distinguished name, so a claims token must exist. The
    /// storage parameter is only read here, and a new certificate is written through the injected
    /// secure storage under storageName.
    /// </summary>
    public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName)
    {
        string distinguishedName = tokenProvider.ClaimsToken.Info.DistinguishedName;
        string storedVpnCertificate = storage.FetchClientCertificate(storageName);
        if (!string.IsNullOrEmpty(storedVpnCertificate) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            VpnCertificate = storedVpnCertificate;
            Log.Info("VPN certificate found in secure storage for '" + distinguishedName + "'.");
            return true;
        }

        // The message depends on the in-memory VpnCertificate, not on what storage returned.
        Log.Info(
            (VpnCertificate == null)
                ? "No VPN certificate found in secure storage for '" + distinguishedName + "'. Generating a new key pair."
                : "VPN certificate needs to be updated for '" + distinguishedName + "'. Generating a new key pair."
        );

        // Generate a new RSA key pair for the VPN Certificate.
        RsaKeyPair rsaKeyPair = sslProvider.GenerateKeyPair();

        Log.Info("A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");

        // No stored VPN certificate or force update,
        // Let's get it.
        if (!SignVpnCertificate(rsaKeyPair.PublicKey, out string signedVpnCertificate, fetcher))
        {
            Log.Error("VPN certificate signing for '" + distinguishedName + "' has failed.");
            // On failure the stored value is put back, so during a forced update the previous
            // certificate stays in use. It may be null or empty.
            VpnCertificate = storedVpnCertificate;
            return false;
        }

        Log.Info("New VPN certificate for '" + distinguishedName + "' is retrieved from controller.");
        Log.Debug(signedVpnCertificate);

        // Avoid requesting the certificate again and store it locally.
        CertificationForceUpdate = CertificationForceUpdate.NoUpdate;

        Log.Info("VPN certificate retrieved for " + distinguishedName + ".");
        VpnCertificate = sslProvider.CreateCertificate(rsaKeyPair, signedVpnCertificate);

        secureStorage.StoreClientCertificate(storageName, VpnCertificate);

        return true;
    }

    /// <summary>
    /// Failure is reported only by a null result. Exceptions from the fetcher are not caught here.
    /// </summary>
    private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher)
    {
        vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
        return vpnCertificate != null;
    }

    /// <summary>
    /// The storage name is rebuilt from the controller URL and the distinguished name, so only a
    /// certificate stored under that same derived name is removed.
    /// </summary>
    public void RemoveClientCertificate(ControllerUrl controllerUrl)
    {
        // If there is no token, there is no certificate on the system either.
        if (tokenProvider.ClaimsToken is null)
        {
            return;
        }

        string storageName =
            ControllerCertificate.CreateCertificateStorageName(controllerUrl, tokenProvider.ClaimsToken.Info.DistinguishedName);
        secureStorage.RemoveClientCertificate(storageName);
    }
}
