using System;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Gateway;

/// <summary>
/// One gateway's control channel: connects, authorizes with the session's tokens and reconnects
/// on its back-off timers.
/// </summary>
public class GatewayLogic : IGatewayLogic
{
    private readonly string _siteId;
    private readonly string _gatewayName;
    private readonly string _debugName;
    private readonly ControlChannelFactory _controlChannelFactory;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceClaimsTokenConsumer;
    private readonly RetryTimer _reconnectTimer;
    private readonly RetryTimer _reauthorizeTimer;

    public GatewayLogic(string siteId, string gatewayName, string debugName, ControlChannelFactory controlChannelFactory, ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceClaimsTokenConsumer, RetryTimer reconnectTimer, RetryTimer reauthorizeTimer)
    {
        _siteId = siteId;
        _gatewayName = gatewayName;
        _debugName = debugName;
        _controlChannelFactory = controlChannelFactory;
        _tokenProvider = tokenProvider;
        _deviceClaimsTokenConsumer = deviceClaimsTokenConsumer;
        _reconnectTimer = reconnectTimer;
        _reauthorizeTimer = reauthorizeTimer;
    }

    public void ForceReconnect()
    {
        throw new NotImplementedException();
    }
}
