using System;
using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A link that carries text messages both ways. ReadMessageAsync gives one whole message without
/// a delimiter; SendMessage takes text as it comes, messages ending with a newline.
/// </summary>
public interface ITextMessageCommunication : IDisposable
{
    Task<string> ReadMessageAsync();

    void SendMessage(string message);

    Task SendMessageAsync(string message);

    /// <summary>
    /// The link as a stream that reads each message followed by a newline; disposing the stream
    /// disposes the link.
    /// </summary>
    System.IO.Stream AsStream(string logTag) => new TextMessageStream(this, logTag);
}
