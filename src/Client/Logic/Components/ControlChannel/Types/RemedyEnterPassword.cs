/*
 * Remedy action that asks for a password, with a message, remedy properties, an action identifier
 * and an optional group id.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyEnterPassword : IRemedyControlChannelAction
{
    public RemedyEnterPassword(string message, RemedyProperties remedyProperties, string actionIdentifier, string groupId = null)
    {
        Message = message;
        RemedyProperties = remedyProperties;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }

    /// <summary>
    /// Maps to the RenewPassword channel type, not to a type named after entering a password.
    /// </summary>
    public ControlChannelType Type
    {
        get => ControlChannelType.RenewPassword;
    }

    public string Message { get; }
    public RemedyProperties RemedyProperties { get; }
    public string ActionIdentifier { get; }
    public string GroupId { get; }

    public override string ToString()
    {
        // Leaves out the action identifier and the group id.
        return $"[RemedyEnterPassword: Message '{Message}', RemedyProperties '{RemedyProperties}']";
    }
}
