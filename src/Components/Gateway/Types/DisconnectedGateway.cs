namespace Shared.Client.Logic.Components.Gateway.Types;

/// <summary>
/// A gateway the driver is asked to disconnect (the "disconnect" notification). Its fields come
/// with the sites issue.
/// </summary>
public class DisconnectedGateway
{
}
