/*
 * Remedy action that asks for a reason, with a message, remedy properties, an action identifier
 * and an optional group id that defaults to null.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyReason : IRemedyControlChannelAction
{
    public RemedyReason(string message, RemedyProperties remedyProperties, string actionIdentifier, string groupId = null)
    {
        Message = message;
        RemedyProperties = remedyProperties;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }

    public string Message { get; }
    public RemedyProperties RemedyProperties { get; }
    public string ActionIdentifier { get; }
    public string GroupId { get; }

    /// <summary>
    /// Reports the Reason channel type, which is the same for every instance.
    /// </summary>
    public ControlChannelType Type
    {
        get => ControlChannelType.Reason;
    }

    public override string ToString()
    {
        // The log text leaves out the identifier and the group id.
        return $"[RemedyReason: Message '{Message}', RemedyProperties '{RemedyProperties}']";
    }
}
