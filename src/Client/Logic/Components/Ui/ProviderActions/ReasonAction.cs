using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user for a reason, which grants the remedy's claim once the controller accepts it.
/// </summary>
public class ReasonAction : UserAction
{
    public override string Type => "reason";

    public ReasonAction(string id, string message, RemedyProperties remedyProperties, string groupId)
        : base(id, message, remedyProperties?.Name, groupId)
    {
        RemedyProperties = remedyProperties;
    }

    public RemedyProperties RemedyProperties { get; }
    public string Reason { get; set; }

    public override string ToString()
    {
        return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Reason: {Reason}";
    }
}
