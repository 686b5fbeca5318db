using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Proxy;

namespace Shared.Vpn;

/// <summary>
/// A tunnel device as the driver service hosts it: deploy and logout, control-channel messages to
/// the gateways, a site's reconnect, and the events it reports back.
/// </summary>
public interface IVpnDevice
{
    string Ip4 { get; }

    string Ip6 { get; }

    bool IsRedeploying { get; }

    event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;

    event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

    event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    /// <summary>
    /// Blocks until at least one site has connected, a Logout stops the connecting, or 30 s have passed.
    /// </summary>
    void Deploy(string deploymentJson, string p12, string ca);

    void Logout(bool undeploy = true);

    void SendToServer(VpnDriverControlChannelMessageContract contract);

    /// <summary>
    /// Null when no registered site has this id.
    /// </summary>
    VpnProxySite GetProxySiteByVpnId(long id);

    void ReconnectSite(VpnProxySite site);
}
