using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// Signed in: runs the connected logics. The session shows as connecting until every site is
    /// up or the connecting timeout has passed since it began connecting (again, after a resume),
    /// then as connected.
    /// </summary>
    public class LoggedInState : SessionLogicState
    {
        private readonly int _connectingStatusTimeout;
        private Time? _connectingSince;

        public LoggedInState(SessionLogic sessionLogic, int connectingStatusTimeout)
            : base(sessionLogic, ConnectionStatus.Connecting)
        {
            this._connectingStatusTimeout = connectingStatusTimeout;
        }

        protected override async Task ProcessStateAsync(Time currentTime)
        {
            await this.SessionLogic.ProcessSubLogicAsync(currentTime).ConfigureAwait(false);
            this.UpdateConnectionStatus(currentTime);
        }

        protected override bool CanTransitionTo(SessionLogicState newState) => newState is DisconnectingState;

        private void UpdateConnectionStatus(Time currentTime)
        {
            // A suspended session is not connecting; it begins anew when resumed.
            if (this.ConnectionStatus != ConnectionStatus.Connecting || this.SessionLogic.IsSuspended)
            {
                this._connectingSince = null;
                return;
            }

            this._connectingSince ??= currentTime;
            if (this.SessionLogic.GetConnectedSites() == SessionLogic.ConnectedSitesStatus.All ||
                (currentTime - this._connectingSince.Value).Seconds >= this._connectingStatusTimeout)
            {
                this.ConnectionStatus = ConnectionStatus.Connected;
                this._connectingSince = null;
            }
        }
    }
}
