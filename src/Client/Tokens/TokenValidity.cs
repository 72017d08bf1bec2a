namespace Shared.Client.Tokens;

/// <summary>
/// State of the claims token or of the entitlement tokens: Expiring asks for an update soon (a
/// refresh for the claims token), Expired for one now, Missing means none is held.
/// </summary>
public enum TokenValidity
{
    Valid,
    Expiring,
    Expired,
    Missing
}
