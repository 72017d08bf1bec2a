namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Handed along with every remedy action a control channel receives; one instance per channel.
/// It carries nothing yet.
/// </summary>
public class ConsumableProperties
{
}
