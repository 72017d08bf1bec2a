using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Every few seconds hands the user's idle seconds to every session, which decides against its
/// own inactivity timeout.
/// </summary>
public class ClientIdleLogic : IClientIdleLogic
{
    public const int EvaluationFrequency = 10;

    private readonly IPlatformTools _platformTools;
    private readonly RetryTimer _evaluationTimer = new(EvaluationFrequency, RetryTimer.Behavior.Inactive);

    public ClientIdleLogic(IPlatformTools platformTools)
    {
        _platformTools = platformTools;
    }

    public async Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        if (!_evaluationTimer.HasTimedOut(currentTime))
        {
            return;
        }
        _evaluationTimer.RestartTimer(currentTime);

        var userSecondsIdle = _platformTools.UserIdleSeconds;
        // A copy, since a session signing out may change the list.
        foreach (var sessionLogic in sessionLogics.ToList())
        {
            await sessionLogic.EvaluateIdleTimeoutAsync(userSecondsIdle, currentTime).ConfigureAwait(false);
        }
    }
}
