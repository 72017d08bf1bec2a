/*
 * Remedy action that asks for a message to be shown. It carries the message, an action identifier
 * and an optional group id, and reports the display message type.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyDisplayMessage : IRemedyControlChannelAction
{
    public RemedyDisplayMessage(string message, string actionIdentifier, string groupId = null)
    {
        Message = message;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }

    public string Message { get; }
    public string ActionIdentifier { get; }
    public string GroupId { get; }
    public ControlChannelType Type
    {
        get => ControlChannelType.DisplayMessage;
    }
    public override string ToString()
    {
        // Prints only the message, not the identifier or the group id.
        return $"[RemedyDisplayMessage: Message '{Message}']";
    }
}
