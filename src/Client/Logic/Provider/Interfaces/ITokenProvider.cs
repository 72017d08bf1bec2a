using System;
using System.Threading.Tasks;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Holds the session's tokens and tells the logics when they change or need an update.
/// </summary>
public interface ITokenProvider
{
    /// <summary>
    /// Raised with the current authentication data (null when signed out) whenever the claims
    /// token changes.
    /// </summary>
    event Action<AuthenticationData> OnClaimsTokenUpdated;

    /// <summary>
    /// Raised when the claims token becomes expired.
    /// </summary>
    event Action OnClaimsTokenExpired;

    /// <summary>
    /// Raised with each new authorization data (never with null).
    /// </summary>
    event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    /// <summary>
    /// Raised when a gateway relay changed the gateway list of an entitlement token in place.
    /// </summary>
    event Action OnGatewaysUpdated;

    AuthenticationData AuthenticationData { get; set; }

    AuthorizationData AuthorizationData { get; set; }

    ClaimsToken ClaimsToken { get; set; }

    TokenValidity ClaimsTokenValidity { get; set; }

    TokenValidity EntitlementTokensValidity { get; set; }

    /// <summary>
    /// Logs a gateway asked for (debug name, request id, controller hostname, zip path); the
    /// controller logic uploads them and clears this.
    /// </summary>
    (string DebugName, string Id, string Hostname, string ZipPath)? SendLogs { get; set; }

    /// <summary>
    /// The entitlement token of the site with this name (or id); null when there is none.
    /// </summary>
    EntitlementToken GetEntitlementToken(string siteId);

    /// <summary>
    /// Marks the token with this id for an update: expired when no time is left, else expiring.
    /// False when no held token has the id.
    /// </summary>
    bool UpdateTokenId(string tokenId, int timeLeft);

    /// <summary>
    /// Asks for a refresh of the claims token when it has this id.
    /// </summary>
    bool RefreshClaimsToken(string tokenId);

    void GatewaysUpdated();

    void CleanUp();
}
