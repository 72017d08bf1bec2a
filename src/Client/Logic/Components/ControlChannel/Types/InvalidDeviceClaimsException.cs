using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// Device claim calculation has failed, causing an inability to fetch a claims token.
/// The user must re-login manually.
/// </summary>
public class InvalidDeviceClaimsException : Exception
{
    /// <summary>
    /// Not a TokenException, so it carries no token id.
    /// </summary>
    public InvalidDeviceClaimsException(string message, Exception innerException) :
        base(message, innerException)
    {
    }
}
