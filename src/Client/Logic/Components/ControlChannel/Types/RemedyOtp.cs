/*
 * Remedy action that asks for a one-time password. It carries a message, remedy properties, an
 * action identifier and an optional group id, and reports the Otp channel type.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyOtp : IRemedyControlChannelAction
{
    public RemedyOtp(string message, RemedyProperties remedyProperties, string actionIdentifier, string groupId = null)
    {
        Message = message;
        RemedyProperties = remedyProperties;
        GroupId = groupId;
        ActionIdentifier = actionIdentifier;
    }

    public ControlChannelType Type
    {
        get => ControlChannelType.Otp;
    }

    public string Message { get; }
    public RemedyProperties RemedyProperties { get; }

    public string GroupId { get; }
    public string ActionIdentifier { get; }

    public override string ToString()
    {
        // The log text shows only the message and the properties; the identifier and the group id
        // are left out.
        return $"[RemedyOtp: Message '{Message}', RemedyProperties '{RemedyProperties}']";
    }
}
