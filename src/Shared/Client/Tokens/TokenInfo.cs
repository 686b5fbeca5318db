using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// What an entitlement token allocates to this client.
/// </summary>
public class TokenInfo
{
    [JsonPropertyName("allocatedIpv4")]
    public string AllocatedIpv4 { get; set; }

    [JsonPropertyName("allocatedIpv6")]
    public string AllocatedIpv6 { get; set; }
}
