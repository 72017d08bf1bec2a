using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// The state of a session that is not set up yet; it does nothing and can only begin the login.
    /// </summary>
    public class IdleState : SessionLogicState
    {
        public IdleState(SessionLogic sessionLogic) : base(sessionLogic, ConnectionStatus.Idle)
        {
        }

        protected override Task ProcessStateAsync(Time currentTime) => Task.CompletedTask;

        protected override bool CanTransitionTo(SessionLogicState newState) => newState is LoggingInState;
    }
}
