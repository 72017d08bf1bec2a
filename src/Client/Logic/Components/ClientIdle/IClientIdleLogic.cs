using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Signs sessions out when the user or the network has been idle too long.
/// </summary>
public interface IClientIdleLogic
{
    Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics);
}
