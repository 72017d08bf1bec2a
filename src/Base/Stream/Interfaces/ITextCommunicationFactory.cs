namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Opens a new link to a fixed peer; throws an IOException when the peer cannot be reached.
/// </summary>
public interface ITextCommunicationFactory
{
    ITextMessageCommunication CreateTextCommunication();
}
