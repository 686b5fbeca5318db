/*
 * Extends SpaConfig with a Mode string serialized under the "mode" key.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

public class SpaConfigWithMode : SpaConfig
{
    [JsonPropertyName("mode")]
    public string Mode { get; set; }
}
