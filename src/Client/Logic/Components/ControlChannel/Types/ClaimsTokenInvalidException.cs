using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The Environment token is invalid causing an inability to fetch a claims token.
/// The user must re-login manually.
/// </summary>
public class ClaimsTokenInvalidException : TokenException
{
    /// <summary>
    /// TokenId names the token whose claims fetch failed.
    /// </summary>
    public ClaimsTokenInvalidException(string message, Exception innerException, string tokenId) :
        base(message, innerException, tokenId)
    {
    }
}
