using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The device claims sent with /authorization/ as the untrusted claims token: each on-demand
/// claim's name and what it evaluated to.
/// </summary>
public class DeviceClaimsToken
{
    [JsonPropertyName("claims")]
    public Dictionary<string, string> Claims { get; set; } = [];
}
