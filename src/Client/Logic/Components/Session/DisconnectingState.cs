using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// Signing out: cleans up the connection and returns to the login.
    /// </summary>
    public class DisconnectingState : SessionLogicState
    {
        public DisconnectingState(SessionLogic sessionLogic) : base(sessionLogic, ConnectionStatus.Disconnecting)
        {
        }

        protected override Task ProcessStateAsync(Time currentTime) => this.SessionLogic.ProcessDisconnectingAsync();

        protected override bool CanTransitionTo(SessionLogicState newState) => newState is LoggingInState;
    }
}
