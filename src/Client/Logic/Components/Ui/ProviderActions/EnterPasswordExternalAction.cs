using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Name and RemedyProperties are get-only and set only by the constructor.
/// </summary>
public class EnterPasswordExternalAction : UserAction
{
    public override string Type => "enterPasswordExternal";

    public EnterPasswordExternalAction(string id, string message, RemedyProperties remedyProperties, string name, string groupId)
        : base(id, message, remedyProperties?.Name, groupId)
    {
        RemedyProperties = remedyProperties;
        Name = name;
    }

    public RemedyProperties RemedyProperties { get; }
    public string Name { get; }
}
