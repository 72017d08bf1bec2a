using System;
using System.Threading;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// Hands out a callback that stores one result and signals _waitForResult. GetResult and
/// ResultCollected read that result under the same lock.
/// </summary>
public class ControlChannelRequestHandler : IControlChannelRequestHandler
{
    private readonly object _requestLock;
    private readonly AutoResetEvent _waitForResult;
    private AsyncRequestResult<bool> _result;
    private string DebugName { get; }

    public ControlChannelRequestHandler(string debugName)
    {
        DebugName = debugName;
        _requestLock = new object();
        _waitForResult = new AutoResetEvent(false);
    }

    /// <summary>
    /// Signals a sender of a control channel event that a request has been received by the remote endpoint.
    /// Can warn that the receiving event handler has failed with an exception.
    /// 
    /// Only one request can be active at a time.
    /// </summary>
    public Action<AsyncRequestResult<bool>, string> CreateRequest()
    {
        // Every call returns the same callback, so a result not yet read is overwritten by the
        // next one.
        return CollectResult;
    }

    private void CollectResult(AsyncRequestResult<bool> requestResult, string requesterName)
    {
        lock (_requestLock)
        {
            Log.Trace(DebugName.CreateCallerLog($"Collected result for '{requesterName}' with result '{requestResult.Result}' and exception '{requestResult.Exception}'."));
            if (!requestResult.Result)
            {
                Log.Debug(DebugName.CreateCallerLog($"Request for '{requesterName}' failed with exception '{requestResult.Exception}'."));
            }

            // A new instance is stored rather than the caller's object.
            _result = new AsyncRequestResult<bool>(requestResult.Result, requestResult.Exception);
            // Signalled inside the lock, so a woken waiter always finds _result already assigned.
            _waitForResult.Set();
        }
    }

    /// <summary>
    /// Returns the collected result of the request and clears it.
    /// An exception received alongside the result is rethrown.
    /// </summary>
    /// <returns> Result received by the remote endpoint. </returns>
    public bool GetResult()
    {
        lock (_requestLock)
        {
            var currentRequestResult = _result;
            // Cleared before rethrowing, so each result or exception is delivered once. Call only
            // after ResultCollected returns true; otherwise currentRequestResult is null.
            _result = null;

            if (currentRequestResult.Exception != null)
            {
                throw currentRequestResult.Exception;
            }

            return currentRequestResult.Result;
        }
    }

    /// <summary>
    /// Check if the result of the request has been collected.
    /// </summary>
    /// <returns> True if the result has been collected. False otherwise. </returns>
    public bool ResultCollected()
    {
        lock (_requestLock)
        {
            return _result != null;
        }
    }
}
