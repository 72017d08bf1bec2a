/*
 * Per-session store of the controller's CA certificate and the VPN certificate, with an event for
 * each. SiteStatusProvider rebuilds the site configuration on either event, needs both strings to
 * be non-empty, and takes each site's SPA name and key from GetSpa.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface ICertificateProvider
{
    event VpnCertificateInfoUpdated OnVpnCertificateUpdated;

    event CaCertificateInfoUpdated OnCaCertificateUpdated;

    /// <summary>
    /// The controller's CA certificate (PEM).
    /// </summary>
    string CaCertificate { get; set; }

    CertificationForceUpdate CertificationForceUpdate { get; set; }

    /// <summary>
    /// The VPN certificate with its private key (PEM).
    /// </summary>
    string VpnCertificate { get; }

    string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem);

    void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);

    bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);

    void CleanLoginTokens();

    void RemoveClientCertificate(ControllerUrl controllerUrl);

    /// <summary>
    /// SiteStatusProvider treats a result with a null Key as no SPA for that site.
    /// </summary>
    SpaConfig GetSpa(EntitlementToken entitlementToken);
}
