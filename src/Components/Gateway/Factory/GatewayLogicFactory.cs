/*
 * Builds gateway logic objects for a site and gateway chosen from the current authorization data.
 * CreateGatewayLogic looks up the entitlement token whose site name equals the site id, checks
 * that the gateway is listed in it, then wires a control channel factory, two increasing retry
 * timers and the shared providers into a new GatewayLogic. GetNumberOfGateways reads the same
 * token's gateway list.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory;

public class GatewayLogicFactory(ITextMessageCommunicationFactory vpnCommunicationFactory, ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceTokenConsumer, ISiteStatusProvider siteStatusProvider, IRemedyConsumer remedyConsumer, LogPackageHandler logPackageHandler) : IGatewayLogicFactory
{
    private readonly ITextMessageCommunicationFactory _CommunicationFactory = vpnCommunicationFactory;
    private readonly ITokenProvider _TokenProvider = tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _DeviceTokenConsumer = deviceTokenConsumer;
    private readonly ISiteStatusProvider _SiteStatusProvider = siteStatusProvider;
    private readonly IRemedyConsumer _RemedyConsumer = remedyConsumer;
    private readonly LogPackageHandler _LogPackageHandler = logPackageHandler;

    public IGatewayLogic CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource)
    {
        // Find returns the first token whose SiteInfo.Name equals siteId; a null AuthorizationData
        // yields null here.
        Tokens.EntitlementToken? entitlementToken = _TokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
        // A missing token or a gateway name not listed under that site both lead to a null return,
        // which callers must check despite the non-nullable return type.
        if (entitlementToken?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName) == null)
        {
            return null!;
        }

        ControlChannelFactory controlChannelFactory = new(entitlementToken.SiteInfo.ApiVersion, siteId, gatewayName, debugName, _CommunicationFactory, _RemedyConsumer, _SiteStatusProvider, _TokenProvider, clientAppSource, _LogPackageHandler);
        // The reconnect timer runs from 1 up to 30 and the reauthorize timer from 3 up to 10; both
        // start in Inactive behavior.
        RetryTimerIncreasing reconnectTimer = new(1d, 30d, RetryTimer.Behavior.Inactive);
        RetryTimerIncreasing reauthorizeTimer = new(3d, 10d, RetryTimer.Behavior.Inactive);
        Log.Info(debugName.CreateCallerLog($"Connected to '{gatewayName}'"));
        return new GatewayLogic(siteId, gatewayName, debugName, controlChannelFactory, _TokenProvider, _DeviceTokenConsumer, reconnectTimer, reauthorizeTimer);
    }

    public int GetNumberOfGateways(string siteId)
    {
        // Gives 0 when there is no authorization data or no token for the site.
        return _TokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId)?.SiteInfo.Gateways.Count ?? 0;
    }
}
