using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

/// <summary>
/// A gateway of a site as it is deployed to the driver. Protocol is the lower-case protocol name.
/// </summary>
public class Gateway
{
    [JsonPropertyName("name")]
    public string Name { get; }

    [JsonPropertyName("host")]
    public string Host { get; }

    [JsonPropertyName("protocol")]
    public string Protocol { get; }

    [JsonPropertyName("weight")]
    public int Weight { get; }

    public Gateway(string name, string host, string protocol, int weight)
    {
        Name = name;
        Host = host;
        Protocol = protocol;
        Weight = weight;
    }
}
