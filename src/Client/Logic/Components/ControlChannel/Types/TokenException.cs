/*
 * Abstract base for token errors that keeps the id of the token involved next to the message and
 * the cause.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public abstract class TokenException : Exception
{
    public string TokenId { get; }

    protected TokenException(string message, Exception innerException, string tokenId) : base(message, innerException)
    {
        TokenId = tokenId;
    }
}
