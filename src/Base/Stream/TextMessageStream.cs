/*
 * Adapts a message-based link to System.IO.Stream so stream readers and writers can use it. A read
 * drains one UTF-8 encoded message plus a newline over as many calls as the caller's buffer size
 * needs, and the next message is fetched only when the current one is used up. Each write call
 * becomes one message holding whatever complete characters it carries, so message boundaries
 * follow write calls, not newlines. Disposing the stream closes the link.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Base.Stream;

/// <summary>
/// Presents a text message link as a byte stream: reads give each message followed by a newline,
/// writes hand the decoded text on to the link.
/// </summary>
public class TextMessageStream : System.IO.Stream
{
    private readonly ITextMessageCommunication _communication;
    private readonly string _logTag;
    private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
    private byte[] _readBuffer = Array.Empty<byte>();
    private int _readOffset;
    private bool _disposed;

    public TextMessageStream(ITextMessageCommunication communication, string logTag)
    {
        _communication = communication;
        _logTag = logTag;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // This is also true before the first read, since both start out empty. A new message is
        // awaited only here, so one read never returns bytes from two messages.
        if (_readOffset == _readBuffer.Length)
        {
            // Cancellation ends the wait for a message.
            var message = await _communication.ReadMessageAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            Log.Trace($"{_logTag}: received {message.Length} characters.");
            _readBuffer = Encoding.UTF8.GetBytes(message + "\n");
            _readOffset = 0;
        }

        // For example, the message "hi" becomes 3 bytes: a 2-byte buffer gets "hi" and the next
        // read gets the newline. An empty caller buffer returns 0 and consumes nothing.
        var count = Math.Min(buffer.Length, _readBuffer.Length - _readOffset);
        _readBuffer.AsMemory(_readOffset, count).CopyTo(buffer);
        _readOffset += count;
        return count;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>
    /// Blocks the calling thread until a message arrives when none is buffered.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        var text = Decode(buffer.Span);
        // A write holding only the first bytes of a multi-byte character decodes to nothing and
        // sends no message; that character goes out with a later write.
        if (text.Length > 0)
        {
            await _communication.SendMessageAsync(text).ConfigureAwait(false);
        }
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>
    /// This shares the decoder with WriteAsync, so a partial character carries over between sync
    /// and async writes alike.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
        var text = Decode(buffer.AsSpan(offset, count));
        if (text.Length > 0)
        {
            _communication.SendMessage(text);
        }
    }

    /// <summary>
    /// The decoder keeps a character split across two writes until its last byte arrives.
    /// </summary>
    private string Decode(ReadOnlySpan<byte> bytes)
    {
        var chars = new char[_decoder.GetCharCount(bytes, false)];
        var length = _decoder.GetChars(bytes, chars, false);
        return new string(chars, 0, length);
    }

    /// <summary>
    /// Nothing is buffered on the write side, so there is nothing to flush.
    /// </summary>
    public override void Flush()
    {
    }

    public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // Reader and writer are often this same stream, so a second dispose is expected.
        if (disposing && !_disposed)
        {
            _disposed = true;
            _communication.Dispose();
        }
        base.Dispose(disposing);
    }
}
