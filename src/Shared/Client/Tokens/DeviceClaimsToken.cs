using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The device claims sent with /authorization/ and a gateway's authorization as the untrusted
/// claims token.
/// </summary>
public class DeviceClaimsToken
{
    /// <summary>
    /// Each on-demand claim's name and what it evaluated to.
    /// </summary>
    [JsonPropertyName("claims")]
    public Dictionary<string, string> Claims { get; set; } = [];

    /// <summary>
    /// The reasons the user gave for gateways' reason remedies, by the remedies' claim suffixes.
    /// </summary>
    [JsonPropertyName("reasons")]
    public Dictionary<string, string> Reasons { get; init; } = [];
}
