/*
 * No-op implementation: its events are never raised, and the interface's empty default members are
 * used.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NullDeviceNetworkLogic : IDeviceNetworkLogic
{
    public event Func<Task>? OnSuspendAsync;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;

    public void Dispose() { }
}
