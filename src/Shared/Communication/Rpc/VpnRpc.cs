using System;
using Shared.Service.Interfaces;

namespace Shared.Communication.Rpc;

/// <summary>
/// JSON-RPC to the local tunnel driver, with localTarget answering the driver's calls. Remote
/// errors of Request come wrapped in an AggregateException, those of Request&lt;T&gt; unwrapped;
/// a lost link comes as IOException, TaskCanceledException or AggregateException.
/// </summary>
public class VpnRpc
{
    private readonly object _localTarget;
    private readonly ITextCommunicationFactory _communicationFactory;

    public VpnRpc(object localTarget, ITextCommunicationFactory communicationFactory)
    {
        _localTarget = localTarget;
        _communicationFactory = communicationFactory;
    }

    public event Action OnDisconnected;

    public void Connect() => throw new NotImplementedException();

    public void Close() => throw new NotImplementedException();

    public void Notification(string method, object parameter) => throw new NotImplementedException();

    public void Request(string method, object parameters, int? timeoutMilliseconds = null) => throw new NotImplementedException();

    public T Request<T>(string method, params object[] parameters) => throw new NotImplementedException();
}
