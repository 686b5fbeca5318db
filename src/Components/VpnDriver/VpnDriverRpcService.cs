namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// The JSON-RPC target the driver's notifications are delivered to; each goes to a Handle* method
/// of the owner.
/// </summary>
public class VpnDriverRpcService
{
    private readonly VpnDriverCommunication _owner;

    public VpnDriverRpcService(VpnDriverCommunication owner)
    {
        _owner = owner;
    }
}
