using System;
using System.IO;
using System.Threading;
using StreamJsonRpc;
using Shared.Service.Interfaces;

namespace Shared.Communication.Rpc;

/// <summary>
/// JSON-RPC to the local tunnel driver, one JSON message per line, with localTarget answering the
/// driver's calls. Remote errors of Request come wrapped in an AggregateException, those of
/// Request&lt;T&gt; unwrapped; a lost link comes as IOException, TaskCanceledException or
/// AggregateException.
/// </summary>
public class VpnRpc
{
    private readonly object _localTarget;
    private readonly ITextCommunicationFactory _communicationFactory;
    private JsonRpc _jsonRpc;

    public VpnRpc(object localTarget, ITextCommunicationFactory communicationFactory)
    {
        _localTarget = localTarget;
        _communicationFactory = communicationFactory;
    }

    public event Action OnDisconnected;

    /// <summary>
    /// Opens a new link, closing the previous one. Throws IOException when the driver cannot be
    /// reached.
    /// </summary>
    public void Connect()
    {
        Close();
        Stream stream = _communicationFactory.Open();
        JsonRpc jsonRpc = new(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
        jsonRpc.AddLocalRpcTarget(_localTarget);
        // Only a link that drops while current is reported; Close reports nothing.
        jsonRpc.Disconnected += (_, _) =>
        {
            if (ReferenceEquals(_jsonRpc, jsonRpc))
            {
                OnDisconnected?.Invoke();
            }
        };
        _jsonRpc = jsonRpc;
        jsonRpc.StartListening();
    }

    public void Close()
    {
        Interlocked.Exchange(ref _jsonRpc, null)?.Dispose();
    }

    public void Notification(string method, object parameter)
    {
        JsonRpc jsonRpc = Current();
        Call(() => (parameter == null ? jsonRpc.NotifyAsync(method) : jsonRpc.NotifyAsync(method, parameter)).Wait());
    }

    public void Request(string method, object parameters, int? timeoutMilliseconds = null)
    {
        JsonRpc jsonRpc = Current();
        using CancellationTokenSource timeout = timeoutMilliseconds is { } milliseconds
            ? new CancellationTokenSource(milliseconds)
            : new CancellationTokenSource();
        object[] arguments = parameters == null ? [] : [parameters];
        Call(() => jsonRpc.InvokeWithCancellationAsync(method, arguments, timeout.Token).Wait());
    }

    public T Request<T>(string method, params object[] parameters)
    {
        JsonRpc jsonRpc = Current();
        T result = default;
        Call(() => result = jsonRpc.InvokeAsync<T>(method, parameters).GetAwaiter().GetResult());
        return result;
    }

    private JsonRpc Current()
    {
        return _jsonRpc ?? throw new IOException("Not connected to the driver");
    }

    /// <summary>
    /// The link's own failures that would not reach the callers as the exceptions they catch
    /// become IOException.
    /// </summary>
    private static void Call(Action call)
    {
        try
        {
            call();
        }
        catch (Exception exception) when (exception is ConnectionLostException or ObjectDisposedException
                                              or InvalidOperationException)
        {
            throw new IOException(exception.Message, exception);
        }
    }
}
