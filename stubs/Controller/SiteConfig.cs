using System.Text.Json.Serialization;
using Shared.Client.Tokens;

namespace Stubs.Controller;

/// <summary>
/// A site as its entitlement tokens carry it, with what the controller keeps to itself.
/// </summary>
public class SiteConfig : SiteInfo
{
    /// <summary>
    /// Each user of the site gets an address of it, by the user's place in the user list.
    /// </summary>
    [JsonPropertyName("ipv4Network")]
    public string Ipv4Network { get; set; }

    [JsonPropertyName("dnsServers")]
    public List<string> DnsServers { get; set; } = [];

    [JsonPropertyName("dnsSearchDomains")]
    public List<string> DnsSearchDomains { get; set; } = [];

    [JsonPropertyName("entitlements")]
    public List<Entitlement> Entitlements { get; set; } = [];
}
