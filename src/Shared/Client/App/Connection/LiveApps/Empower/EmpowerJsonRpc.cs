using System.Collections.Concurrent;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// A UI connection that can wait until every request it took has been answered, so that the
/// service ends only after the UI got the answer to its quit. Each request is the user's input.
/// </summary>
public class EmpowerJsonRpc : JsonRpc
{
    private readonly ConcurrentDictionary<RequestId, bool> _unanswered = new();
    private readonly System.Action? _onUserInput;

    public EmpowerJsonRpc(IJsonRpcMessageHandler messageHandler, System.Action? onUserInput = null) : base(messageHandler)
    {
        _onUserInput = onUserInput;
    }

    public async Task WhenAnsweredAsync()
    {
        while (!_unanswered.IsEmpty && !Completion.IsCompleted)
        {
            await Task.Delay(10).ConfigureAwait(false);
        }
    }

    protected override ValueTask<JsonRpcMessage> DispatchRequestAsync(JsonRpcRequest request, TargetMethod targetMethod, CancellationToken cancellationToken)
    {
        _onUserInput?.Invoke();
        if (request.IsResponseExpected)
        {
            _unanswered[request.RequestId] = true;
        }

        return base.DispatchRequestAsync(request, targetMethod, cancellationToken);
    }

    protected override void OnResponseSent(JsonRpcMessage response)
    {
        base.OnResponseSent(response);
        if (response is IJsonRpcMessageWithId answer)
        {
            _unanswered.TryRemove(answer.RequestId, out _);
        }
    }
}
