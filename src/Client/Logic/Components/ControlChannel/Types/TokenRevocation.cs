/*
 * Token action that revokes a token, with its id, a reason and the time left. The receiver passes
 * the id and the time left on to the token provider and does not use the reason.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRevocation : ITokenAction
{
    public TokenRevocation(string tokenId, string reason, int timeLeft)
    {
        TokenId = tokenId;
        Reason = reason;
        TimeLeft = timeLeft;
    }

    public string TokenId { get; }

    public string Reason { get; }

    public int TimeLeft { get; }

    public ControlChannelType Type
    {
        get { return ControlChannelType.Revocation; }
    }

    public override string ToString()
    {
        return $"TokenId: {TokenId}, Type: {Type}, Reason: {Reason}";
    }
}
