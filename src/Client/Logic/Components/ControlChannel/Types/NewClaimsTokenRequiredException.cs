using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// Environment token is valid, but a new portal may be required.
/// The agent needs to access the portal via a different method than
/// the normal claims token approach.
/// 
/// Reasons for throwing this exception are; outdated client version or
/// tamper protection check is failed.
/// </summary>
public class NewClaimsTokenRequiredException : TokenException
{
    /// <summary>
    /// Shares the TokenException base, so handlers catching that base also get this case with its
    /// token id.
    /// </summary>
    public NewClaimsTokenRequiredException(string message, Exception innerException, string tokenId) :
        base(message, innerException, tokenId)
    {
    }
}
