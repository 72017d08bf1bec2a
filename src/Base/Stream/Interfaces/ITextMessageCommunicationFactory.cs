/*
 * Declares one call that makes a text message link from an id.
 */
namespace Shared.Base.Stream.Interfaces;

public interface ITextMessageCommunicationFactory
{
    ITextMessageCommunication CreateTextMessageCommunication(string id);
}
