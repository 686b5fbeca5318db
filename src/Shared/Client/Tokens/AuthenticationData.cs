/*
 * Holds a parsed authentication answer as read-only properties, each set once from the
 * primary-constructor parameter of the same name. The lists are stored as passed, so the builder
 * and every reader share the same list instances, and their contents can still change.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// The parsed answer of an authentication.
/// </summary>
public class AuthenticationData(
    ClaimsToken claimsToken,
    List<OnDemandClaimContract> onDemandClaims,
    List<DeviceScriptChecksumContract> deviceScriptChecksums,
    string onBoardingCookie,
    List<string> dnsServers,
    List<string> dnsSearchDomains,
    bool blockLocalDnsRequests,
    bool enforceWindowsNetworkProfileAsDomain,
    PasswordWarningContract passwordWarning,
    int inactivityTimeoutMinutes,
    bool networkInactivityTimeoutEnabled)
{
    public ClaimsToken ClaimsToken { get; } = claimsToken;
    public List<OnDemandClaimContract> OnDemandClaims { get; } = onDemandClaims;
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; } = deviceScriptChecksums;
    public string OnBoardingCookie { get; } = onBoardingCookie;
    public List<string> DnsServers { get; } = dnsServers;
    public List<string> DnsSearchDomains { get; } = dnsSearchDomains;
    public bool BlockLocalDnsRequests { get; } = blockLocalDnsRequests;
    public bool EnforceWindowsNetworkProfileAsDomain { get; } = enforceWindowsNetworkProfileAsDomain;
    public PasswordWarningContract PasswordWarning { get; } = passwordWarning;
    /// <summary>
    /// Stored as given, with no range check, so zero or negative values pass through unchanged.
    /// </summary>
    public int InactivityTimeoutMinutes { get; } = inactivityTimeoutMinutes;
    public bool NetworkInactivityTimeoutEnabled { get; } = networkInactivityTimeoutEnabled;
}
