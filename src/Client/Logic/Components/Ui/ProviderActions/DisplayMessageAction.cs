/*
 * User action that shows a plain message, and ToString exposes only the message text.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class DisplayMessageAction : UserAction
{
    public override string Type => "displayMessage";

    public DisplayMessageAction(string id, string message, string groupId) : base(id, message, null, groupId)
    {
    }

    public override string ToString()
    {
        return $"Message: {Message}";
    }
}
