using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The client's "authorize" request to a gateway: the session's tokens for the site. The result
/// is true; a refused token comes back as one of the AuthorizeError codes.
/// </summary>
public class AuthorizeContract
{
    public const string Method = "authorize";

    [JsonPropertyName("claimsToken")]
    public string ClaimsToken { get; set; }

    [JsonPropertyName("entitlementToken")]
    public string EntitlementToken { get; set; }

    /// <summary>
    /// The device claims; null when there are none.
    /// </summary>
    [JsonPropertyName("untrustedClaimsToken")]
    public string UntrustedClaimsToken { get; set; }
}
