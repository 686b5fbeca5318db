namespace Shared.Client.Tokens;

/// <summary>
/// The entitlement token of one site.
/// </summary>
public class EntitlementToken
{
    public string Token { get; set; }
    public string TokenId { get; set; }
    public SiteInfo SiteInfo { get; set; }
    public TokenInfo TokenInfo { get; set; }
    public SiteEntitlement SiteEntitlements { get; set; }
}
