/*
 * Exception type for a missing session, built with no message and no inner exception.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class SessionNotFoundException : Exception
{
    public SessionNotFoundException()
    {
    }
}
