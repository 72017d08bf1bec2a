using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// Base of the session states. A transition is allowed only along
    /// Idle -> LoggingIn -> LoggedIn -> Disconnecting -> LoggingIn; the session's own logic is
    /// asked to discard the old state and prepare the new one.
    /// </summary>
    public abstract class SessionLogicState : IInternalState
    {
        protected readonly SessionLogic SessionLogic;
        private ConnectionStatus _connectionStatus;
        private bool _entered;

        protected SessionLogicState(SessionLogic sessionLogic, ConnectionStatus connectionStatus)
        {
            this.SessionLogic = sessionLogic;
            this._connectionStatus = connectionStatus;
        }

        /// <summary>
        /// A change is reported to the session, which sends the new state to the UI.
        /// </summary>
        public ConnectionStatus ConnectionStatus
        {
            get => this._connectionStatus;
            set
            {
                if (this._connectionStatus == value)
                {
                    return;
                }
                this._connectionStatus = value;
                ((IStateLogic)this.SessionLogic).HandleConnectionStatusChanged();
            }
        }

        /// <summary>
        /// The first processing of a state tells the session its status, since the state has
        /// only now become the session's current one.
        /// </summary>
        public Task ProcessAsync(Time currentTime)
        {
            if (!this._entered)
            {
                this._entered = true;
                ((IStateLogic)this.SessionLogic).HandleConnectionStatusChanged();
            }

            return this.ProcessStateAsync(currentTime);
        }

        protected abstract Task ProcessStateAsync(Time currentTime);

        /// <summary>
        /// Whether this state may be left for the given one.
        /// </summary>
        protected abstract bool CanTransitionTo(SessionLogicState newState);

        /// <summary>
        /// False when the transition is not allowed; this state then stays.
        /// </summary>
        public async Task<bool> DoTransitionAsync(SessionLogicState newState)
        {
            if (!this.CanTransitionTo(newState))
            {
                Log.Debug($"Transition from '{this}' to '{newState}' refused");
                return false;
            }

            IStateLogic stateLogic = this.SessionLogic;
            await stateLogic.DiscardStateAsync(this).ConfigureAwait(false);
            await stateLogic.PrepareStateAsync(newState).ConfigureAwait(false);
            return true;
        }

        public string PrintClassName() => this.GetType().Name;

        public override string ToString() => this.PrintClassName();
    }
}
