using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// Signed out: the login logic waits for the user (or signs in automatically). For the UI the
    /// session is idle.
    /// </summary>
    public class LoggingInState : SessionLogicState
    {
        public LoggingInState(SessionLogic sessionLogic) : base(sessionLogic, ConnectionStatus.Idle)
        {
        }

        protected override Task ProcessStateAsync(Time currentTime) => this.SessionLogic.ProcessLoggingInAsync(currentTime);

        protected override bool CanTransitionTo(SessionLogicState newState) => newState is LoggedInState;
    }
}
