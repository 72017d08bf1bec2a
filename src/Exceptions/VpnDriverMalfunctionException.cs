/*
 * An exception type that carries only a message, with no inner exception.
 */
using System;

namespace Shared.Exceptions
{
    public class VpnDriverMalfunctionException : Exception
    {
        public VpnDriverMalfunctionException(string message) : base(message)
        {
        }
    }
}
