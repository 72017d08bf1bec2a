/*
 * Message-of-the-day user action that also records the collective it came from.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class MessageOfTheDayAction : UserAction
{
    public override string Type => "messageOfTheDay";

    public readonly string Collective;
    /// <summary>
    /// Every instance gets this same id and no group id.
    /// </summary>
    private const string FixedId = "message-of-the-day";

    public MessageOfTheDayAction(string collective, string message) : base(FixedId, message, null, null) => Collective = collective;

    public override string ToString()
    {
        return $"Message: {Message}";
    }
}
