using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// What a state machine's owner does when its states change: a state is discarded before the
    /// next one is prepared.
    /// </summary>
    public interface IStateLogic
    {
        Task PrepareStateAsync(IInternalState internalState);

        Task DiscardStateAsync(IInternalState internalState);

        void HandleConnectionStatusChanged();
    }
}
