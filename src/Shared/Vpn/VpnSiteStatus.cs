namespace Shared.Vpn;

public enum VpnSiteStatus
{
    Down,
    /// <summary>
    /// The tunnel to a gateway is open; the gateway has not said READY yet.
    /// </summary>
    Connected,
    Up
}
