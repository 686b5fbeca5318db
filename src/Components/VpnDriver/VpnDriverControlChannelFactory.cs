/*
 * One control channel is created per site id. All channels share the same driver link and are told
 * apart by their site id, so each channel's messages are addressed to its own site.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// Makes each site's control channel link over the session's driver link.
/// </summary>
public class VpnDriverControlChannelFactory : ITextMessageCommunicationFactory
{
    private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;

    public VpnDriverControlChannelFactory(IVpnDriverControlChannelCommunication vpnDriverCommunication)
    {
        _vpnDriverCommunication = vpnDriverCommunication;
    }

    public ITextMessageCommunication Create(string siteId)
    {
        return new VpnDriverControlChannel(_vpnDriverCommunication, siteId);
    }
}
