using System.Threading;

namespace Shared.Communication;

public static class CommunicationHelper
{
    public const int DefaultTimeoutMilliseconds = 20000;

    /// <summary>
    /// A token source that cancels after the timeout; the caller disposes it.
    /// </summary>
    public static CancellationTokenSource GetTimeoutTokenSource(int timeoutMilliseconds = DefaultTimeoutMilliseconds) =>
        new(timeoutMilliseconds);
}
