using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Name and RemedyProperties are get-only and never assigned here.
/// </summary>
public class EnterPasswordExternalAction : UserAction
{
    public override string Type => "enterPasswordExternal";

    public RemedyProperties RemedyProperties { get; }
    public string Name { get; }
}
