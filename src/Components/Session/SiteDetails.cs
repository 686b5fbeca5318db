using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// An entitled site as the UI shows it.
/// </summary>
public class SiteDetails
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    /// <summary>
    /// "disconnected", "connected" (the tunnel is open) or "up" (the gateway said READY).
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; }

    [JsonPropertyName("entitlementCount")]
    public int EntitlementCount { get; set; }
}
