using System;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller.Interfaces;

public interface IControllerLoginApi : IDisposable
{
    /// <summary>
    /// Connects to the controller, checks its CA against the fingerprints and finds the identity
    /// provider. newCertificate is the CA fetched from the controller (null when it came from
    /// storage); newCertificateFingerprint is the fingerprint it matched.
    /// </summary>
    void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string nextCaFingerprint,
        out IdentityProvider identityProvider, out string newCertificate, out string newCertificateFingerprint);
}
