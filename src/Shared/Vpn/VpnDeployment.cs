using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Vpn;

public class VpnDeployment
{
    [JsonPropertyName("Sites")]
    public List<VpnSite> Sites { get; set; }

    [JsonPropertyName("DnsServers")]
    public List<string> DnsServers { get; set; }

    /// <summary>
    /// Plain domains, or "dns.server.&lt;server&gt;.&lt;domain&gt;" entries that pair a server with
    /// a domain.
    /// </summary>
    [JsonPropertyName("SearchDomains")]
    public List<string> SearchDomains { get; set; }

    [JsonPropertyName("ProxyAutoConfigUrl")]
    public string ProxyAutoConfigUrl { get; set; }

    [JsonPropertyName("ProxyAutoConfigUrlPersist")]
    public bool ProxyAutoConfigUrlPersist { get; set; }

    /// <summary>
    /// Equal when the configuration is; the gateways' run-time state is not serialised and so not
    /// compared.
    /// </summary>
    public override bool Equals(object obj)
    {
        return obj is VpnDeployment other && JsonSerializer.Serialize(this) == JsonSerializer.Serialize(other);
    }

    public override int GetHashCode()
    {
        return JsonSerializer.Serialize(this).GetHashCode();
    }
}
