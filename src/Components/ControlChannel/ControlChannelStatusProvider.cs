/*
 * Forces a gateway reconnect when the VPN daemon disconnects from this provider's site. The
 * constructor subscribes to the site status provider's OnVpndDisconnected event, and Dispose
 * removes that handler, so the provider keeps reacting until it is disposed. The event carries a
 * site id, and disconnects of other sites are ignored.
 */
using System;
using Shared.Extensions;
using Shared.Debug;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelStatusProvider : IDisposable
{
    private readonly IGatewayLogic _gatewayLogic;
    private readonly string _siteId;
    private readonly string _debugName;
    private readonly ISiteStatusProvider _siteStatusProvider;

    public ControlChannelStatusProvider(string siteId, string debugName, IGatewayLogic gatewayLogic, ISiteStatusProvider siteStatusProvider)
    {
        _siteId = siteId;
        _debugName = debugName;
        _gatewayLogic = gatewayLogic;
        _siteStatusProvider = siteStatusProvider;

        _siteStatusProvider.OnVpndDisconnected += HandleSiteDisconnected;
    }

    public void Dispose()
    {
        _siteStatusProvider.OnVpndDisconnected -= HandleSiteDisconnected;
    }

    private void HandleSiteDisconnected(string siteId)
    {
        if (_siteId != siteId)
        {
            return;
        }

        // Only a matching site gets here, and it is logged before ForceReconnect is called.
        Log.Info(_debugName.CreateCallerLog("Site connection lost"));
        _gatewayLogic.ForceReconnect();
    }
}
