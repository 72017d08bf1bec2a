using System;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// A RADIUS challenge was rejected; a new challenge has to be requested before the next answer.
/// ExtraMessage is the controller's own message, if any.
/// </summary>
public class RadiusReinitializeException : Exception
{
    public RadiusReinitializeException(HttpException innerException, string extraMessage) : base(innerException.Message, innerException)
    {
        ExtraMessage = extraMessage;
    }

    public string ExtraMessage { get; }
}
