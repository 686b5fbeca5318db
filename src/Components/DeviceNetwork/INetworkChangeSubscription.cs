namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// A subscription to the OS's network address changes; Dispose ends it.
/// </summary>
public interface INetworkChangeSubscription : IDisposable
{
}
