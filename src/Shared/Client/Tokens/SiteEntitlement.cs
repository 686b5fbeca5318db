using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The entitlements of the user at one site.
/// </summary>
public class SiteEntitlement
{
    [JsonPropertyName("siteName")]
    public string SiteName { get; set; }

    [JsonPropertyName("entitlements")]
    public List<Entitlement> Entitlements { get; set; } = [];

    public string ToEntitlementLogString() =>
        $"Site '{SiteName}': {Entitlements.Count} entitlement(s), policies: {string.Join(", ", Entitlements.SelectMany(e => e.PolicyNames))}";
}
