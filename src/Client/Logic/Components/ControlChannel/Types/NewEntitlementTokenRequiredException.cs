using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The Entitlement Token grant has expired, a new one is required.
/// </summary>
public class NewEntitlementTokenRequiredException : TokenException
{
    /// <summary>
    /// tokenId names the token whose grant has expired.
    /// </summary>
    public NewEntitlementTokenRequiredException(string message, Exception innerException, string tokenId) :
        base(message, innerException, tokenId)
    {
    }
}
