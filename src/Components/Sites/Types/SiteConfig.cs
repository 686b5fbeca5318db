using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// What is deployed to the driver: the sites, the session's DNS and proxy settings and the
/// certificates the tunnels use. The deploy needs at least one site.
/// </summary>
public class SiteConfig
{
    [JsonPropertyName("sites")]
    public IList<Site> Sites { get; set; }

    [JsonPropertyName("dnsServers")]
    public List<string> DnsServers { get; set; }

    [JsonPropertyName("searchDomains")]
    public List<string> SearchDomains { get; set; }

    [JsonPropertyName("proxyAutoConfigUrl")]
    public string ProxyAutoConfigUrl { get; set; }

    [JsonPropertyName("proxyAutoConfigUrlPersist")]
    public bool ProxyAutoConfigUrlPersist { get; set; }

    /// <summary>
    /// The client's VPN certificate with its key, as the certificate provider keeps it.
    /// </summary>
    [JsonPropertyName("vpnCertificate")]
    public string VpnCertificate { get; set; }

    [JsonPropertyName("caCertificate")]
    public string CaCertificate { get; set; }
}
