using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// One site's status as the driver reports it. Status is "disconnected" when the site is down.
/// </summary>
public class SiteStatus
{
    [JsonPropertyName("status")]
    public string Status { get; set; }

    [JsonPropertyName("host")]
    public string Host { get; set; }

    [JsonPropertyName("ip")]
    public string Ip { get; set; }

    [JsonPropertyName("natMode")]
    public string NatMode { get; set; }

    [JsonPropertyName("vpnErrorCode")]
    public VpnErrorCode VpnErrorCode { get; set; }

    public override string ToString()
    {
        return $"[SiteStatus: Status '{Status}', Host '{Host}', Ip '{Ip}', NatMode '{NatMode}', VpnErrorCode {VpnErrorCode}]";
    }
}
