using System;

namespace Shared.Client.Url;

/// <summary>
/// A profile URL that cannot be used. Message says why, for the log; UserFriendlyError is what
/// the user sees.
/// </summary>
public class UrlException : Exception
{
    public UrlException(string message, string userFriendlyError) : base(message)
    {
        UserFriendlyError = userFriendlyError;
    }

    public string UserFriendlyError { get; }
}
