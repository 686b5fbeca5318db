using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// Device Network Logic component.
/// Observing the device's network changes (WIFI, LAN and VPN network adapters)
/// Observing Windows DNS suffixes to discover if we are running in a trusted network.
/// </summary>
public interface IDeviceNetworkLogic : IDisposable
{
    /// <summary>
    /// Start this signal when we are running from another network, not the trusted network.
    /// </summary>
    event Func<Task>? OnSuspendAsync;

    /// <summary>
    /// Restart the connection from the logic component.
    /// </summary>
    event Resume? OnResume;

    /// <summary>
    /// Event raised when the client detects that the device's IP address has been updated.
    /// </summary>
    event IpAddressChange? OnIpAddressChange;

    /// <summary>
    /// Default no-ops, reachable only through the interface type; NullDeviceNetworkLogic relies on
    /// all three.
    /// </summary>
    public void Initialize() { }

    public Task ProcessAsync(Time? currentTime) => Task.CompletedTask;

    /// <summary>
    /// DeviceNetworkLogic does not define this member, so this no-op runs for it as well.
    /// </summary>
    public void ResetTimeout(int? addSeconds = null) { }
}
