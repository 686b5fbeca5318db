/*
 * Describes one site as deserialized from JSON: its identity, API version, gateways, connection
 * brokers, routes and SPA key fields, each under a camelCase key.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

public class SiteInfo
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    [JsonPropertyName("apiVersion")]
    public int ApiVersion { get; set; }

    /// <summary>
    /// Changed in place by a gateway config relay.
    /// </summary>
    [JsonPropertyName("gateways")]
    public List<GatewayInfo> Gateways { get; set; } = [];

    /// <summary>
    /// Like Gateways, this starts as an empty list, so a missing key leaves it empty rather than
    /// null.
    /// </summary>
    [JsonPropertyName("connectionBrokers")]
    public List<ConnectionBrokerInfo> ConnectionBrokers { get; set; } = [];

    /// <summary>
    /// This has no initializer, so a missing key leaves Routes null; the same holds for
    /// ExcludedRoutes.
    /// </summary>
    [JsonPropertyName("routes")]
    public List<string> Routes { get; set; }

    [JsonPropertyName("excludedRoutes")]
    public List<string> ExcludedRoutes { get; set; }

    [JsonPropertyName("entitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; set; }

    [JsonPropertyName("spaKey")]
    public string SpaKey { get; set; }

    [JsonPropertyName("spaKeyName")]
    public string SpaKeyName { get; set; }
}
