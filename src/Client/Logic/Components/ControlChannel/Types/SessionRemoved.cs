/*
 * Control channel action stating that a session was removed, carrying the raw text it came with;
 * ToString labels that text as the token.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class SessionRemoved : IControlChannelAction
{
    public SessionRemoved(string raw) => Raw = raw;

    public string Raw { get; }
    public ControlChannelType Type
    {
        get => ControlChannelType.SessionRemoved;
    }

    public override string ToString()
    {
        return $"[SessionRemoved: Token '{Raw}']";
    }
}
