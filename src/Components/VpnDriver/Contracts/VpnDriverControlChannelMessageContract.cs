using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

/// <summary>
/// One control-channel message for a site's gateway, carried by the driver ("send-to").
/// </summary>
public class VpnDriverControlChannelMessageContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("siteId")]
    public string SiteId { get; set; }

    [JsonPropertyName("message")]
    public JsonDocument Message { get; set; }
}
