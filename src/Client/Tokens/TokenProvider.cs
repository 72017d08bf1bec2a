/*
 * Holds the session's tokens in memory and tells subscribers when they change. Setting
 * AuthenticationData or ClaimsToken raises OnClaimsTokenUpdated. Setting AuthorizationData starts
 * an asynchronous OnEntitlementTokensUpdated without waiting for it. ClaimsTokenValidity raises
 * OnClaimsTokenExpired only when it first moves into Expired. Expiry notices from outside go
 * through UpdateTokenId and RefreshClaimsToken, which only ever make a validity worse through
 * Worse. CleanUp writes the fields directly, so it clears everything without raising any event.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Tokens;

/// <summary>
/// The in-memory token store of one session.
/// </summary>
public class TokenProvider : ITokenProvider
{
    private AuthenticationData _authenticationData;
    /// <summary>
    /// Kept apart from _authenticationData.ClaimsToken, so a claims token can be held before any
    /// authentication data exists.
    /// </summary>
    private ClaimsToken _claimsToken;
    private AuthorizationData _authorizationData;
    private TokenValidity _claimsTokenValidity = TokenValidity.Missing;

    public event Action<AuthenticationData> OnClaimsTokenUpdated;
    public event Action OnClaimsTokenExpired;
    public event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;
    public event Action OnGatewaysUpdated;

    public AuthenticationData AuthenticationData
    {
        get => _authenticationData;
        set
        {
            // Setting null also raises OnClaimsTokenUpdated, with null as the argument.
            _authenticationData = value;
            _claimsToken = value?.ClaimsToken;
            // Going through the property setter means moving to Valid never raises
            // OnClaimsTokenExpired.
            ClaimsTokenValidity = value == null ? TokenValidity.Missing : TokenValidity.Valid;
            OnClaimsTokenUpdated?.Invoke(value);
        }
    }

    /// <summary>
    /// Setting a token also puts it into the authentication data; setting null drops both.
    /// </summary>
    public ClaimsToken ClaimsToken
    {
        get => _claimsToken;
        set
        {
            // Null goes through the AuthenticationData setter, so the token, the authentication
            // data and the validity are all dropped together.
            if (value == null)
            {
                AuthenticationData = null;
                return;
            }

            _claimsToken = value;
            if (_authenticationData != null)
            {
                _authenticationData.ClaimsToken = value;
            }
            ClaimsTokenValidity = TokenValidity.Valid;
            // The argument is null when no authentication data is held, even though a token was
            // just set.
            OnClaimsTokenUpdated?.Invoke(_authenticationData);
        }
    }

    public AuthorizationData AuthorizationData
    {
        get => _authorizationData;
        set
        {
            _authorizationData = value;
            EntitlementTokensValidity = value == null ? TokenValidity.Missing : TokenValidity.Valid;
            if (value != null)
            {
                // The task is not awaited, so the setter returns before the handlers finish. Their
                // failures are logged inside NotifyEntitlementTokensUpdatedAsync. Setting null
                // raises no event.
                _ = NotifyEntitlementTokensUpdatedAsync(value);
            }
        }
    }

    public TokenValidity ClaimsTokenValidity
    {
        get => _claimsTokenValidity;
        set
        {
            var wasExpired = _claimsTokenValidity == TokenValidity.Expired;
            _claimsTokenValidity = value;
            // The event fires only on the move into Expired. Setting Expired twice in a row raises
            // it once, while Expired, then Valid, then Expired raises it twice.
            if (value == TokenValidity.Expired && !wasExpired)
            {
                OnClaimsTokenExpired?.Invoke();
            }
        }
    }

    /// <summary>
    /// A plain auto-property: changing it raises no event.
    /// </summary>
    public TokenValidity EntitlementTokensValidity { get; set; } = TokenValidity.Missing;

    public (string DebugName, string Id, string Hostname, string ZipPath)? SendLogs { get; set; }

    public EntitlementToken GetEntitlementToken(string siteId)
    {
        // A site can be named by either its name or its id, and the first match wins. The result
        // is null when no authorization data is held.
        return _authorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId || token.SiteInfo.Id == siteId);
    }

    public bool UpdateTokenId(string tokenId, int timeLeft)
    {
        // For example, timeLeft 30 gives Expiring, while 0 or a negative value gives Expired.
        var validity = timeLeft > 0 ? TokenValidity.Expiring : TokenValidity.Expired;
        // The claims token is checked first. If an entitlement token shared its id, only the
        // claims token's validity would change.
        if (tokenId != null && _claimsToken?.Info.TokenId == tokenId)
        {
            Log.Info($"Claims token [{tokenId}] needs an update, {timeLeft} seconds left.");
            // For example, a Valid token told Expiring becomes Expiring. An Expired token told
            // Expiring stays Expired, and this assignment then raises no event.
            ClaimsTokenValidity = Worse(ClaimsTokenValidity, validity);
            return true;
        }

        if (tokenId != null && _authorizationData?.Tokens.Any(token => token.TokenInfo.TokenId == tokenId) == true)
        {
            Log.Info($"Entitlement token [{tokenId}] needs an update, {timeLeft} seconds left.");
            EntitlementTokensValidity = Worse(EntitlementTokensValidity, validity);
            return true;
        }

        Log.Info($"No token with id [{tokenId}] is held.");
        return false;
    }

    /// <summary>
    /// Returns false for a null id or an id that is not the held claims token's. Otherwise it marks
    /// the token Expiring, unless it is already Expired.
    /// </summary>
    public bool RefreshClaimsToken(string tokenId)
    {
        if (tokenId == null || _claimsToken?.Info.TokenId != tokenId)
        {
            return false;
        }

        ClaimsTokenValidity = Worse(ClaimsTokenValidity, TokenValidity.Expiring);
        return true;
    }

    public void GatewaysUpdated()
    {
        OnGatewaysUpdated?.Invoke();
    }

    /// <summary>
    /// The fields are written directly rather than set to null through the properties, so no
    /// updated or expired event fires. Event subscriptions are kept.
    /// </summary>
    public void CleanUp()
    {
        _authenticationData = null;
        _claimsToken = null;
        _authorizationData = null;
        _claimsTokenValidity = TokenValidity.Missing;
        EntitlementTokensValidity = TokenValidity.Missing;
        SendLogs = null;
    }

    /// <summary>
    /// A newer notice never makes a token look better than it already is.
    /// </summary>
    private static TokenValidity Worse(TokenValidity current, TokenValidity notice) =>
        current == TokenValidity.Expired ? current : notice;

    private async Task NotifyEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        try
        {
            // ConfigureAwait(false) lets the rest of the method run without returning to the
            // setter's context.
            await AsyncEvent.InvokeAsync(OnEntitlementTokensUpdated, authorizationData).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Error($"Handling new entitlement tokens failed. {e}");
        }
    }
}
