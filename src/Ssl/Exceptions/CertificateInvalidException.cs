using System;

namespace Shared.Ssl.Exceptions;

/// <summary>
/// A server certificate was not accepted. InvalidCa means it does not chain to the trusted CA
/// (or no CA was there to trust); otherwise the chain was fine but something else, such as the
/// name, was wrong.
/// </summary>
public class CertificateInvalidException : Exception
{
    public CertificateInvalidException(bool serverIsTrusted, string message = null)
        : base(message ?? (serverIsTrusted ? "The server certificate is not valid." : "The server certificate is not trusted."))
    {
        InvalidCa = !serverIsTrusted;
    }

    public bool InvalidCa { get; }
}
