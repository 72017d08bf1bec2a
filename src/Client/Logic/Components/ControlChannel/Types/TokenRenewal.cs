/*
 * Token action that renews a token. It carries the token id and the time left, reports the Renewal
 * type, and its ToString leaves out the time left.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRenewal : ITokenAction
{
    public TokenRenewal(string tokenId, int timeLeft)
    {
        TokenId = tokenId;
        TimeLeft = timeLeft;
    }

    public string TokenId { get; }

    public int TimeLeft { get; }

    public ControlChannelType Type
    {
        get { return ControlChannelType.Renewal; }
    }

    public override string ToString()
    {
        return $"TokenId: {TokenId}, Type: {Type}";
    }
}
