/*
 * One gateway entry with name, hostname and integer weight. A missing weight reads as 0.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class GatewayUpdateContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("hostname")]
    public string Hostname { get; set; }

    [JsonPropertyName("weight")]
    public int Weight { get; set; }
}
