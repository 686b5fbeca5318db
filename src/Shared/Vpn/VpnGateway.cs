using System;
using System.Text.Json.Serialization;

namespace Shared.Vpn;

public class VpnGateway
{
    [JsonPropertyName("Id")]
    public string Id { get; set; }

    /// <summary>
    /// An IP literal or a DNS name.
    /// </summary>
    [JsonPropertyName("Hostname")]
    public string Hostname { get; set; }

    [JsonPropertyName("Port")]
    public int Port { get; set; }

    /// <summary>
    /// "tls", "dtls" or "quic".
    /// </summary>
    [JsonPropertyName("Protocol")]
    public string Protocol { get; set; }

    [JsonPropertyName("Weight")]
    public int Weight { get; set; }

    // Run-time state of the site that uses this gateway, not part of the deployment.

    [JsonIgnore]
    public uint AppsTotal { get; set; }

    [JsonIgnore]
    public uint AppsUnhealthy { get; set; }

    [JsonIgnore]
    public DateTime AppsHealthTime { get; set; } = DateTime.MinValue;

    /// <summary>
    /// MinValue means the gateway never failed.
    /// </summary>
    [JsonIgnore]
    public DateTime DeadAt { get; set; } = DateTime.MinValue;
}
