using System;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// A failure whose message is fit to show to the user; the extra message is the detail a
    /// controller gave, kept apart from the message shown.
    /// </summary>
    public class ErrorMessageException : Exception
    {
        public ErrorMessageException(string message, int code = 0) : base(message)
        {
            ErrorMessage = new ErrorMessage(message, code);
        }

        public ErrorMessageException(string message, string extraMessage) : this(message)
        {
            ExtraMessage = extraMessage;
        }

        public ErrorMessage ErrorMessage { get; }

        public string ExtraMessage { get; }
    }

    /// <summary>
    /// A user-facing failure caused by the network or the connection to a server.
    /// </summary>
    public class IOErrorMessageException : ErrorMessageException
    {
        public IOErrorMessageException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The other side speaks an API version this client does not support; retrying won't help.
    /// </summary>
    public class ApiVersionIncompatibleException : Exception
    {
        public ApiVersionIncompatibleException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A failover to another controller of the profile group was started, so this sign-in stops.
    /// </summary>
    public class CollectiveFailoverPendingException : Exception
    {
    }

    /// <summary>
    /// The controller asks for an on-boarding one-time password before it signs the user in.
    /// </summary>
    public class OnBoardingOtpException : Exception
    {
        public string OtpMessage { get; set; }

        public string Username { get; set; }
    }
}
