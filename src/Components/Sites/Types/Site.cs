using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// A site as it is deployed to the driver, built from its entitlement token. Description and
/// EntitlementCount and Status are filled in for the UI only.
/// </summary>
public class Site
{
    [JsonPropertyName("name")]
    public string Name { get; }

    [JsonPropertyName("allocatedIpv4")]
    public string AllocatedIpv4 { get; }

    [JsonPropertyName("allocatedIpv6")]
    public string AllocatedIpv6 { get; }

    /// <summary>
    /// Written in full because a bare Gateway here is the namespace Components.Gateway.
    /// </summary>
    [JsonPropertyName("gateways")]
    public List<Gateway.Types.Gateway> Gateways { get; }

    [JsonPropertyName("connectionBrokers")]
    public List<Gateway.Types.ConnectionBroker> ConnectionBrokers { get; }

    [JsonPropertyName("entitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; }

    [JsonPropertyName("routes")]
    public List<string> Routes { get; }

    [JsonPropertyName("excludedRoutes")]
    public List<string> ExcludedRoutes { get; }

    [JsonPropertyName("spaConfig")]
    public SpaConfigWithMode SpaConfig { get; }

    [JsonIgnore]
    public string Description { get; set; }

    [JsonIgnore]
    public int EntitlementCount { get; set; }

    /// <summary>
    /// The driver's status of the site (SiteStatus.Status), "disconnected" when it has none.
    /// </summary>
    [JsonIgnore]
    public string Status { get; set; } = SiteStatus.Disconnected;

    public Site(string name, string allocatedIpv4, string allocatedIpv6, List<Gateway.Types.Gateway> gateways, List<Gateway.Types.ConnectionBroker> connectionBrokers, bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfig)
    {
        Name = name;
        AllocatedIpv4 = allocatedIpv4;
        AllocatedIpv6 = allocatedIpv6;
        Gateways = gateways;
        ConnectionBrokers = connectionBrokers;
        EntitlementBasedRouting = entitlementBasedRouting;
        Routes = routes;
        ExcludedRoutes = excludedRoutes;
        SpaConfig = spaConfig;
    }
}
