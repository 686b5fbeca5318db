/*
 * Link state of the driver communication. Anything but Connected makes the client forget its
 * deployment.
 */
namespace Shared.Client.Logic.Components.VpnDriver;

public enum VpnDriverCommunicationStatus
{
    Connected,
    Disconnected
}
