using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Utility.Json;

namespace Shared.Vpn;

/// <summary>
/// Between the client's site config and the device's deployment, both ways: the deployment built
/// from a deployed site config, and the client's site statuses from a deployed site's status.
/// </summary>
public static class SiteConfigToDeploy
{
    /// <summary>
    /// The port a gateway host without one is reached on.
    /// </summary>
    public const int DefaultGatewayPort = 443;

    /// <summary>
    /// The client's site statuses, by site id, that a deployed site's status stands for.
    /// </summary>
    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost,
        string gatewayIp, VpnSiteStatus status, VpnErrorCode code, string natMode)
    {
        return new Dictionary<string, SiteStatus>
        {
            [site] = new SiteStatus
            {
                Status = status switch
                {
                    VpnSiteStatus.Up => SiteStatus.Up,
                    VpnSiteStatus.Connected => SiteStatus.Connected,
                    _ => SiteStatus.Disconnected
                },
                GatewayId = gatewayId,
                Host = gatewayHost,
                Ip = gatewayIp,
                NatMode = natMode,
                VpnErrorCode = code
            }
        };
    }

    /// <summary>
    /// Each site becomes a deployed site of the same name; a gateway's "host[:port]" is split, its
    /// name becomes its id, and the connection brokers are handed on as JSON.
    /// </summary>
    public static VpnDeployment ConvertToDeployment(SiteConfig siteConfig)
    {
        return new VpnDeployment
        {
            Sites = siteConfig.Sites.Select(site => new VpnSite
            {
                Name = site.Name,
                Ip4 = site.AllocatedIpv4,
                Ip6 = site.AllocatedIpv6,
                Routes = site.Routes ?? [],
                ExcludedRoutes = site.ExcludedRoutes ?? [],
                Gateways = site.Gateways.Select(gateway =>
                {
                    (string hostname, int port) = SplitHost(gateway.Host);
                    return new VpnGateway
                    {
                        Id = gateway.Name,
                        Hostname = hostname,
                        Port = port,
                        Protocol = gateway.Protocol,
                        Weight = gateway.Weight
                    };
                }).ToList(),
                SpaConfigWithMode = site.SpaConfig,
                EntitlementBasedRouting = site.EntitlementBasedRouting,
                ConnectionBrokers = site.ConnectionBrokers is { Count: > 0 } brokers ? brokers.ToJson() : null
            }).ToList(),
            DnsServers = siteConfig.DnsServers,
            SearchDomains = siteConfig.SearchDomains,
            ProxyAutoConfigUrl = siteConfig.ProxyAutoConfigUrl,
            ProxyAutoConfigUrlPersist = siteConfig.ProxyAutoConfigUrlPersist
        };
    }

    /// <summary>
    /// "host", "host:port", "[v6]" or "[v6]:port"; a bare IPv6 address has no port.
    /// </summary>
    private static (string Hostname, int Port) SplitHost(string host)
    {
        int colon = host.LastIndexOf(':');
        bool hasPort = colon > 0 && (host.StartsWith('[') ? host[colon - 1] == ']' : host.IndexOf(':') == colon);
        string hostname = hasPort ? host[..colon] : host;
        int port = hasPort && int.TryParse(host[(colon + 1)..], out int parsed) ? parsed : DefaultGatewayPort;
        return (hostname.Trim('[', ']'), port);
    }
}
