/*
 * Collects one boolean result from an asynchronous request. CreateRequest returns CollectResult as
 * a callback, the requester calls it with its result and name, and the owner checks
 * ResultCollected and then reads the value with GetResult. A single lock guards the stored result,
 * and an AutoResetEvent is set each time a result is collected.
 */
using System;
using Shared.Debug;
using Shared.Extensions;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelRequestHandler : IControlChannelRequestHandler
{
    private readonly string _debugName;
    /// <summary>
    /// Holds at most one result. A second collection before GetResult overwrites the first.
    /// </summary>
    private AsyncRequestResult<bool>? _result;
    private readonly object _requestLock;
    private readonly System.Threading.AutoResetEvent _waitForResult;

    public ControlChannelRequestHandler(string debugName)
    {
        _debugName = debugName;
        _requestLock = new object();

        _waitForResult = new System.Threading.AutoResetEvent(false);
    }

    /// <summary>
    /// Creates an Asynchronous Request wich is just an Action together with an AutoResetEvent
    /// </summary>
    public Action<AsyncRequestResult<bool>, string /*Name*/> CreateRequest()
    {
        return CollectResult;
    }

    private void CollectResult(AsyncRequestResult<bool> requestResult, string requesterName)
    {
        lock (_requestLock)
        {
            Log.Trace(_debugName.CreateCallerLog($"Collected result for '{requesterName}' with result '{requestResult.Result}' and exception '{requestResult.Exception}'."));
            if (!requestResult.Result)
            {
                Log.Debug(_debugName.CreateCallerLog($"Request for '{requesterName}' failed with exception '{requestResult.Exception}'."));
            }
            // The event is set inside the lock after the result is stored, so any party it wakes
            // finds the result already in place.
            _result = new AsyncRequestResult<bool>(requestResult.Result, requestResult.Exception);

            _waitForResult.Set();
        }
    }

    public bool GetResult()
    {
        lock (_requestLock)
        {
            // Reading and clearing under one lock means the same result is never returned twice.
            // Call this only after ResultCollected is true, because otherwise the stored value is
            // null. A stored exception is thrown instead of returning a value.
            var result = _result;
            _result = null;

            if (result!.Exception != null)
            {
                throw result.Exception;
            }

            return result.Result!;
        }
    }

    public bool ResultCollected()
    {
        lock (_requestLock)
        {
            return _result is not null;
        }
    }
}
