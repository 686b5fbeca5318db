using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The payload of the claims token JWT.
/// </summary>
public class ClaimsTokenInfo
{
    [JsonPropertyName("distinguishedName")]
    public string DistinguishedName { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; }

    [JsonPropertyName("tokenId")]
    public string TokenId { get; set; }

    /// <summary>
    /// Seconds since 1970-01-01 UTC, as a JWT's "iat" and "exp".
    /// </summary>
    [JsonPropertyName("iat")]
    public long IssuedAt { get; set; }

    [JsonPropertyName("exp")]
    public long Expires { get; set; }

    public override string ToString() => $"User: {Username}, DN: {DistinguishedName}, Id: {TokenId}";
}
