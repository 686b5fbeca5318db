/*
 * Signatures of the events the driver client raises: errors, site status with addresses, link
 * state and control-channel messages and errors.
 */
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void ErrorDelegate(VpnErrorCode vpnErrorCode, string message);

public delegate void SiteStatusChangedDelegate(Sites.Types.Sites sites, string ip4, string ip6);

public delegate void CommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);

public delegate void ControlChannelMessageReceivedDelegate(string siteId, object message);

public delegate void ControlChannelErrorReceivedDelegate(string siteId);
