using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Stubs.Controller;

/// <summary>
/// The controller stand-in's input (stubs/controller.json).
/// </summary>
public class ControllerConfig
{
    /// <summary>
    /// The profile name in the printed profile URL.
    /// </summary>
    [JsonPropertyName("profileName")]
    public string ProfileName { get; set; }

    [JsonPropertyName("messageOfTheDay")]
    public string MessageOfTheDay { get; set; }

    /// <summary>
    /// How many users may hold a licence at once; one more gets 402 on authorization.
    /// </summary>
    [JsonPropertyName("licensedUsers")]
    public int LicensedUsers { get; set; }

    /// <summary>
    /// Token and VPN certificate lifetimes; fractions make short-lived ones (0.5 is 30 seconds).
    /// </summary>
    [JsonPropertyName("claimsTokenMinutes")]
    public double ClaimsTokenMinutes { get; set; } = 1440;

    [JsonPropertyName("entitlementTokenMinutes")]
    public double EntitlementTokenMinutes { get; set; } = 60;

    [JsonPropertyName("vpnCertificateMinutes")]
    public double VpnCertificateMinutes { get; set; } = 43200;

    /// <summary>
    /// Makes a next CA at start, served at /certificate-authority/ca/next until `next-ca` switches
    /// to it.
    /// </summary>
    [JsonPropertyName("nextCa")]
    public bool NextCa { get; set; }

    /// <summary>
    /// Sent with every authentication: what the client evaluates into its device claims.
    /// </summary>
    [JsonPropertyName("onDemandClaims")]
    public List<OnDemandClaimContract> OnDemandClaims { get; set; } = [];

    [JsonPropertyName("clientSettings")]
    public ControllerDefinedClientSettings ClientSettings { get; set; }

    [JsonPropertyName("helpUrl")]
    public string HelpUrl { get; set; }

    /// <summary>
    /// Sent with every authorization, also with no entitlement tokens (a stop policy). A profile
    /// written as the query of a profile URL ("idp=local&amp;name=Office") is one of this
    /// controller's.
    /// </summary>
    [JsonPropertyName("profileSettings")]
    public ProfileSettingsContract ProfileSettings { get; set; }

    /// <summary>
    /// Minutes of inactivity after which the client signs the user out; 0 for never.
    /// </summary>
    [JsonPropertyName("inactivityTimeoutMinutes")]
    public int InactivityTimeoutMinutes { get; set; }

    /// <summary>
    /// Whether idle traffic counts as inactivity too.
    /// </summary>
    [JsonPropertyName("networkInactivityTimeoutEnabled")]
    public bool NetworkInactivityTimeoutEnabled { get; set; }

    /// <summary>
    /// The DNS suffix of the trusted network, on which the client suspends.
    /// </summary>
    [JsonPropertyName("trustedNetworkCheckDnsSuffix")]
    public string TrustedNetworkCheckDnsSuffix { get; set; }

    [JsonPropertyName("proxyAutoConfigUrl")]
    public string ProxyAutoConfigUrl { get; set; }

    [JsonPropertyName("proxyAutoConfigPersist")]
    public bool ProxyAutoConfigPersist { get; set; }

    [JsonPropertyName("ringfenceRules")]
    public List<RingfenceRule> RingfenceRules { get; set; }

    [JsonPropertyName("identityProviders")]
    public List<ProviderNameObject> IdentityProviders { get; set; } = [];

    /// <summary>
    /// The second-factor providers that gateways' OTP remedies and users' sign-ins name.
    /// </summary>
    [JsonPropertyName("mfaProviders")]
    public List<MfaProviderConfig> MfaProviders { get; set; } = [];

    [JsonPropertyName("users")]
    public List<UserConfig> Users { get; set; } = [];

    [JsonPropertyName("sites")]
    public List<SiteConfig> Sites { get; set; } = [];

    /// <summary>
    /// A client update package, relative to the config file; its file name holds its version
    /// (client-2.0.0.zip). Authorizations then carry its URL, also when the file is missing.
    /// </summary>
    [JsonPropertyName("clientUpdatePackage")]
    public string ClientUpdatePackage { get; set; }

    [JsonPropertyName("forceClientUpdate")]
    public bool ForceClientUpdate { get; set; }
}
