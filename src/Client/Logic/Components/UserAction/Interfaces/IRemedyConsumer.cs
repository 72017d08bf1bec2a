using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Takes the remedy actions a gateway sends and turns them into user actions.
/// </summary>
public interface IRemedyConsumer
{
    Task ConsumeAsync(IRemedyControlChannelAction action, ConsumableProperties properties);
}
