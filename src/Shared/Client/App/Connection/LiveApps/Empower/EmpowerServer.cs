/*
 * Listens on the loopback interface and serves each connecting UI over its own JSON-RPC link on a
 * separate task. Start runs an accept loop that hands each client to ServeAsync. ServeAsync hooks
 * the status provider's outgoing events to that link's notifications and unhooks them when the
 * link completes. Open links and unfinished sends are kept in two concurrent dictionaries used as
 * sets, so DisposeAsync can wait for sends and answers before closing each link. Start must be
 * called before any UI can connect.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// The UI wire: JSON-RPC 2.0 over TCP on 127.0.0.1, one message per line. Each UI that connects
/// gets its own EmpowerRpcService and live-app instance, and the status provider's notifications.
/// StreamJsonRpc takes a method ending in Async also without that suffix, so "ready" reaches
/// readyAsync.
/// </summary>
public class EmpowerServer : IAsyncDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly SessionCollection _sessionCollection;
    private readonly bool _isWeb;
    private readonly System.Action? _onUserInput;
    private readonly TcpListener _listener;
    /// <summary>
    /// Used as a concurrent set, so the bool values carry no meaning. It holds the links being
    /// served, for disposal to close.
    /// </summary>
    private readonly ConcurrentDictionary<EmpowerJsonRpc, bool> _connections = new();
    /// <summary>
    /// Notification sends that are still running. Each one removes itself in Notify once it ends.
    /// </summary>
    private readonly ConcurrentDictionary<Task, bool> _notifications = new();

    public EmpowerServer(StatusProvider statusProvider, SessionCollection sessionCollection, bool isWeb, int port, System.Action? onUserInput = null)
    {
        _statusProvider = statusProvider;
        _sessionCollection = sessionCollection;
        _isWeb = isWeb;
        _onUserInput = onUserInput;
        // Only local processes can reach it. No port is bound until Start.
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public void Start()
    {
        _listener.Start();
        Log.Info($"Waiting for UIs on {_listener.LocalEndpoint}.");
        // The accept loop runs unawaited and ends once DisposeAsync stops the listener.
        _ = AcceptAsync();
    }

    /// <summary>
    /// Stops taking UIs and closes the connected ones once the notifications on their way and the
    /// answers to their requests (such as the quit that led here) are sent.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _listener.Stop();
        // ContinueWith absorbs a faulted or cancelled send so disposal goes on. Keys is a
        // snapshot, so sends started after this point are not waited for.
        await Task.WhenAll(_notifications.Keys).ContinueWith(_ => { }).ConfigureAwait(false);
        foreach (EmpowerJsonRpc rpc in _connections.Keys)
        {
            await rpc.WhenAnsweredAsync().ConfigureAwait(false);
            // Disposing ends the link's Completion, which lets ServeAsync run its cleanup for that
            // UI.
            rpc.Dispose();
        }
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                // The listener was stopped.
                return;
            }

            // Each client is served on its own unawaited task, so a slow UI never holds up later
            // accepts.
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        Log.Info($"UI connected from {client.Client.RemoteEndPoint}.");
        NetworkStream stream = client.GetStream();
        // The same NetworkStream is both the reader and the writer for the link.
        var rpc = new EmpowerJsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()), _onUserInput);
        // Every connection gets a new service instance with a new Guid, so no service object is
        // shared between UIs.
        rpc.AddLocalRpcTarget(new EmpowerRpcService(_statusProvider, new EmpowerIncomingContractLogic(_statusProvider), _isWeb, Guid.NewGuid()));

        // The handlers are kept in locals so the same delegate instances can be removed in
        // finally, since a lambda written again there would not match. The current state is built
        // at send time, not at connect time.
        SendCurrentStateDelegate sendCurrentState = () => Notify(rpc, "currentState", CurrentStateContract.FromStatusProvider(_statusProvider, _sessionCollection));
        SamlLinkDelegate sendSamlLink = (url, liveAppInstance) => Notify(rpc, "samlLink", url, liveAppInstance);
        WeblinkActivatedDelegate sendWeblink = url => Notify(rpc, "weblink", url);
        SendStoredSettingsDelegate sendStoredSettings = blob => Notify(rpc, "storedSettings", blob);
        ShutdownDelegate sendShutdown = () => Notify(rpc, "shutdown");
        _statusProvider.OnSendCurrentState += sendCurrentState;
        _statusProvider.OnSendSamlLink += sendSamlLink;
        _statusProvider.OnSendWeblink += sendWeblink;
        _statusProvider.OnSendStoredSettings += sendStoredSettings;
        _statusProvider.OnShutdown += sendShutdown;
        // Registered before listening starts, so disposal sees the link even before its first
        // message.
        _connections[rpc] = true;

        rpc.StartListening();
        try
        {
            // Completes when the UI disconnects or the link is disposed. A fault is logged rather
            // than rethrown, because nothing awaits this task.
            await rpc.Completion.ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Warn($"UI connection failed: {e.Message}");
        }
        finally
        {
            // Unhooking stops the status provider from notifying a link that has closed.
            _statusProvider.OnSendCurrentState -= sendCurrentState;
            _statusProvider.OnSendSamlLink -= sendSamlLink;
            _statusProvider.OnSendWeblink -= sendWeblink;
            _statusProvider.OnSendStoredSettings -= sendStoredSettings;
            _statusProvider.OnShutdown -= sendShutdown;
            _connections.TryRemove(rpc, out _);
            client.Dispose();
            Log.Info("UI disconnected.");
        }
    }

    private void Notify(JsonRpc rpc, string method, params object[] arguments)
    {
        // A notification expects no reply. The task ends once the message is written or the send
        // fails.
        Task notification = rpc.NotifyAsync(method, arguments);
        _notifications[notification] = true;
        // The continuation reads Exception on failure, so a faulted send is observed and logged
        // instead of going unnoticed.
        notification.ContinueWith(sent =>
        {
            _notifications.TryRemove(sent, out _);
            if (sent.IsFaulted)
            {
                Log.Warn($"Could not send '{method}' to the UI: {sent.Exception.InnerException?.Message}");
            }
        });
    }
}
