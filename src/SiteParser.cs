/*
 * Builds a Site from an entitlement token by copying the site name, allocated addresses, routes
 * and routing mode, turning each gateway and connection broker entry into its Site type, and
 * attaching the given SPA configuration unchanged.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic;

public static class SiteParser
{
    public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
    {
        string siteName = entitlementToken.SiteInfo.Name;

        // Missing route lists become empty lists, so the Site never receives null for either list.
        List<string> routes = entitlementToken.SiteInfo.Routes ?? [];
        List<string> excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? [];

        string allocatedIpv4 = entitlementToken.TokenInfo.AllocatedIpv4;
        string? allocatedIpv6 = entitlementToken.TokenInfo.AllocatedIpv6;

        List<Gateway> gateways = entitlementToken.SiteInfo.Gateways.Select(gatewayInfo =>
            new Gateway(gatewayInfo.Name, gatewayInfo.Host, gatewayInfo.VpnProtocol.ToString().ToLower(), gatewayInfo.Weight)
        ).ToList();

        List<ConnectionBroker> connectionBrokers = entitlementToken.SiteInfo.ConnectionBrokers.Select(broker =>
            new ConnectionBroker(broker.Name, broker.Host)
        ).ToList();

        // The order of these arguments must match the Site constructor's positional parameters,
        // because they are not passed by name.
        return new Site(
            siteName,
            allocatedIpv4,
            allocatedIpv6,
            gateways,
            connectionBrokers,
            entitlementToken.SiteInfo.EntitlementBasedRouting,
            routes,
            excludedRoutes,
            spaConfigWithMode);
    }
}
