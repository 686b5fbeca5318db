using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// The payload of an entitlement token JWT: one site, for one user.
/// </summary>
public class EntitlementTokenContract
{
    [JsonPropertyName("username")]
    public string Username { get; set; }

    [JsonPropertyName("distinguishedName")]
    public string DistinguishedName { get; set; }

    /// <summary>
    /// The id a gateway's token notices name.
    /// </summary>
    [JsonPropertyName("tokenId")]
    public string TokenId { get; set; }

    /// <summary>
    /// Seconds since 1970-01-01 UTC, as a JWT's "iat" and "exp".
    /// </summary>
    [JsonPropertyName("iat")]
    public long IssuedAt { get; set; }

    [JsonPropertyName("exp")]
    public long Expires { get; set; }

    [JsonPropertyName("site")]
    public SiteInfo Site { get; set; }

    [JsonPropertyName("tokenInfo")]
    public TokenInfo TokenInfo { get; set; }

    [JsonPropertyName("entitlements")]
    public List<Entitlement> Entitlements { get; set; } = [];
}
