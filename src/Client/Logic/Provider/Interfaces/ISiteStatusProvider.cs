using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// The session's site configuration to deploy and the site statuses the VPN driver reports.
/// </summary>
public interface ISiteStatusProvider
{
    bool Suspended { get; }

    /// <summary>
    /// Null while the prerequisites are not fulfilled.
    /// </summary>
    SiteConfig SiteConfig { get; }

    Sites Sites { get; set; }

    event Action<SiteConfig> OnSiteConfigUpdated;

    /// <summary>
    /// Raised with the site name when the driver no longer reports a site as connected.
    /// </summary>
    event Action<string> OnVpndDisconnected;

    /// <summary>
    /// Signed in with valid tokens, VPN and CA certificates present and not suspended.
    /// </summary>
    bool ArePrerequisitesFulfilled();

    void SetAllSitesDisconnected();

    /// <summary>
    /// Asks for the driver to drop the tunnel to a gateway, so it connects again.
    /// </summary>
    void DisconnectGateway(string siteId, string gatewayId);

    /// <summary>
    /// The gateways asked to be dropped since the last call.
    /// </summary>
    List<DisconnectedGateway> PopDisconnectedSites();
}
