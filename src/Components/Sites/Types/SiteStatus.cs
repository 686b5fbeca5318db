using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// One site's status as the driver reports it: "connected" once the tunnel to a gateway is open,
/// "up" once that gateway said READY, "disconnected" when the site is down.
/// </summary>
public class SiteStatus
{
    public const string Disconnected = "disconnected";
    public const string Connected = "connected";
    public const string Up = "up";

    [JsonPropertyName("status")]
    public string Status { get; set; }

    [JsonPropertyName("gatewayId")]
    public string GatewayId { get; set; }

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
        return $"[SiteStatus: Status '{Status}', Gateway '{GatewayId}', Host '{Host}', Ip '{Ip}', NatMode '{NatMode}', VpnErrorCode {VpnErrorCode}]";
    }
}
