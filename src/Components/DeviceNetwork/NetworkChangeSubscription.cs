using System.Net.NetworkInformation;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// Wraps the process-wide <see cref="NetworkChange.NetworkAddressChanged"/> subscription so the
/// handler can be removed when the subscriber is disposed. Without this, every client instance
/// adds a handler that is never reclaimed.
/// </summary>
public class NetworkChangeSubscription : INetworkChangeSubscription
{
    /// <summary>
    /// The same delegate instance must be kept so removal matches what was added; a new lambda
    /// would not.
    /// </summary>
    private readonly NetworkAddressChangedEventHandler _handler;
    /// <summary>
    /// False when adding failed; Dispose then skips removal.
    /// </summary>
    private readonly bool _subscribed;

    /// <param name="onChangeReset">Invoked, possibly off the calling thread, when the OS reports a
    /// network address change.</param>
    public NetworkChangeSubscription(Action onChangeReset)
    {
        // A null action is tolerated and the change is ignored.
        _handler = (_, _) => onChangeReset?.Invoke();
        try
        {
            NetworkChange.NetworkAddressChanged += _handler;
            _subscribed = true;
        }
        catch (NetworkInformationException exception)
        {
            Log.Warn($"Failed to add network address change listener: {exception.GetMessage()}");
        }
    }

    /// <summary>
    /// A repeated call only repeats the removal, which is a no-op for an absent handler.
    /// </summary>
    public void Dispose()
    {
        if (_subscribed is false)
        {
            return;
        }
        try
        {
            NetworkChange.NetworkAddressChanged -= _handler;
        }
        catch (NetworkInformationException exception)
        {
            Log.Warn($"Failed to remove network address change listener: {exception.GetMessage()}");
        }
    }
}
