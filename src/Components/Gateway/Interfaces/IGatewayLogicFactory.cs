using Shared.Client.Logic.Components.ClientApps;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

public interface IGatewayLogicFactory
{
    /// <summary>
    /// Returns null when the site or the gateway is not in the entitlement tokens.
    /// </summary>
    IGatewayLogic CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource);

    int GetNumberOfGateways(string siteId);
}
