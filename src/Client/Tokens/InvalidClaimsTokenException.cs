using System;

namespace Shared.Client.Tokens;

/// <summary>
/// The controller's claims token could not be read.
/// </summary>
public class InvalidClaimsTokenException : Exception
{
    public InvalidClaimsTokenException(string message, Exception innerException = null) : base(message, innerException)
    {
    }
}
