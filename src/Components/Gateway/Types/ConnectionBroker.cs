/*
 * An immutable name and host pair, serialized to JSON under the keys name and host and set only
 * through the constructor.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

public class ConnectionBroker
{
    [JsonPropertyName("name")]
    public string Name { get; }

    [JsonPropertyName("host")]
    public string Host { get; }

    public ConnectionBroker(string name, string host)
    {
        Name = name;
        Host = host;
    }
}
