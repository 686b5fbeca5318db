using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

/// <summary>
/// The Single Packet Authorization key of a site.
/// </summary>
public class SpaConfig
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("key")]
    public string Key { get; set; }
}
