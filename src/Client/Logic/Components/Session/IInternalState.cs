namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// A state of the session's state machine.
    /// </summary>
    public interface IInternalState
    {
        ConnectionStatus ConnectionStatus { get; set; }

        string PrintClassName();
    }
}
