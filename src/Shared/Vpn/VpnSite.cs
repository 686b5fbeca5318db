using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Vpn;

public class VpnSite
{
    /// <summary>
    /// Unique within a deployment; the client's site id.
    /// </summary>
    [JsonPropertyName("Name")]
    public string Name { get; set; }

    [JsonPropertyName("Ip4")]
    public string Ip4 { get; set; }

    [JsonPropertyName("Ip6")]
    public string Ip6 { get; set; }

    /// <summary>
    /// Entries are "address/prefix length".
    /// </summary>
    [JsonPropertyName("Routes")]
    public List<string> Routes { get; set; }

    [JsonPropertyName("ExcludedRoutes")]
    public List<string> ExcludedRoutes { get; set; }

    [JsonPropertyName("Gateways")]
    public List<VpnGateway> Gateways { get; set; }

    [JsonPropertyName("SpaConfigWithMode")]
    public SpaConfigWithMode SpaConfigWithMode { get; set; }

    [JsonPropertyName("EntitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; set; }

    /// <summary>
    /// Already serialised; handed to the shim as it is.
    /// </summary>
    [JsonPropertyName("ConnectionBrokers")]
    public string ConnectionBrokers { get; set; }
}
