namespace Shared.Client.Tokens;

/// <summary>
/// The entitlement token of one site.
/// </summary>
public class EntitlementToken
{
    public string Token { get; set; }
    public string TokenId { get; set; }

    /// <summary>
    /// Seconds since 1970-01-01 UTC, as the JWT's "iat" and "exp".
    /// </summary>
    public long IssuedAt { get; set; }

    public long Expires { get; set; }
    public SiteInfo SiteInfo { get; set; }
    public TokenInfo TokenInfo { get; set; }
    public SiteEntitlement SiteEntitlements { get; set; }
}
