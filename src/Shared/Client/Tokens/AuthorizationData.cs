using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// The parsed answer of /authorization/: the entitlement tokens and the settings the controller
/// pushes with them.
/// </summary>
public class AuthorizationData
{
    public List<EntitlementToken> Tokens { get; set; } = [];
    public List<SiteEntitlement> SiteEntitlements { get; set; } = [];
    public List<RingfenceRule> RingfenceRules { get; set; }
    public string ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigPersist { get; set; }
    public string TrustedNetworkCheckDnsSuffix { get; set; }
    public ControllerDefinedClientSettings ClientSettings { get; set; }
    public ProfileSettingsContract ProfileSettings { get; set; }
    public string HelpUrl { get; set; }
    public string MessageOfTheDay { get; set; }
    public string ClientUpdateUrl { get; set; }
    public bool ForceClientUpdate { get; set; }

    /// <summary>
    /// A new claims token, when the controller returned one with the entitlements.
    /// </summary>
    public ClaimsToken ClaimsToken { get; set; }
}
