using System.Text.Json.Serialization;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The body of GET /authorization/, read by TokenParser.ParseAuthorizationData.
/// </summary>
public class AuthorizationResponseContract
{
    /// <summary>
    /// One JWT per site; the payload is an EntitlementTokenContract.
    /// </summary>
    [JsonPropertyName("entitlementTokens")]
    public List<string> EntitlementTokens { get; set; } = [];

    /// <summary>
    /// A new claims token, when the controller gives one with the entitlements.
    /// </summary>
    [JsonPropertyName("claimsToken")]
    public string ClaimsToken { get; set; }

    [JsonPropertyName("messageOfTheDay")]
    public string MessageOfTheDay { get; set; }

    [JsonPropertyName("clientSettings")]
    public ControllerDefinedClientSettings ClientSettings { get; set; }

    /// <summary>
    /// Also sent with no entitlement tokens, when a stop policy keeps the user out.
    /// </summary>
    [JsonPropertyName("profileSettings")]
    public ProfileSettingsContract ProfileSettings { get; set; }

    [JsonPropertyName("helpUrl")]
    public string HelpUrl { get; set; }

    [JsonPropertyName("ringfenceRules")]
    public List<RingfenceRule> RingfenceRules { get; set; }

    [JsonPropertyName("proxyAutoConfigUrl")]
    public string ProxyAutoConfigUrl { get; set; }

    [JsonPropertyName("proxyAutoConfigPersist")]
    public bool ProxyAutoConfigPersist { get; set; }

    /// <summary>
    /// While a network interface has this DNS suffix, the device is on a trusted network.
    /// </summary>
    [JsonPropertyName("trustedNetworkCheckDnsSuffix")]
    public string TrustedNetworkCheckDnsSuffix { get; set; }

    /// <summary>
    /// Where a newer client can be downloaded; its file name holds its version.
    /// </summary>
    [JsonPropertyName("clientUpdateUrl")]
    public string ClientUpdateUrl { get; set; }

    [JsonPropertyName("forceClientUpdate")]
    public bool ForceClientUpdate { get; set; }
}
