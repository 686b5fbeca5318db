using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

/// <summary>
/// A site whose tunnel the driver is asked to drop and open again (the "disconnect"
/// notification).
/// </summary>
public class DisconnectedGateway
{
    [JsonPropertyName("siteId")]
    public string SiteId { get; set; }

    [JsonPropertyName("gatewayName")]
    public string GatewayName { get; set; }
}
