using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// Sent base64-encoded as the bearer value of the Authorization header.
/// </summary>
public class AuthTokenContract
{
    [JsonPropertyName("claimsToken")]
    public string ClaimsToken { get; set; }

    [JsonPropertyName("untrustedClaimsToken")]
    public string UntrustedClaimsToken { get; set; }
}
