using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Program.Tests.TestSupport;

/// <summary>
/// Holds tokens a test builds, in place of the token provider the sign-in fills.
/// </summary>
public class TestTokenProvider : ITokenProvider
{
    public event Action<ClaimsToken> OnClaimsTokenUpdated;
    public event Action OnClaimsTokenExpired;
    public event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    public ClaimsToken ClaimsToken { get; set; }
    public AuthorizationData AuthorizationData { get; set; }
    public AuthenticationData AuthenticationData { get; set; }
    public TokenValidity ClaimsTokenValidity { get; set; }
    public TokenValidity EntitlementTokensValidity { get; set; }
    public (string, string, string, string) SendLogs { set { } }

    public EntitlementToken GetEntitlementToken(string siteId) =>
        AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);

    public void UpdateTokenId(string tokenId, int timeLeft)
    {
    }

    public void GatewaysUpdated()
    {
    }

    public void CleanUp()
    {
        ClaimsToken = null;
        AuthorizationData = null;
    }

    /// <summary>
    /// New entitlement tokens, as a sign-in or renewal hands them on.
    /// </summary>
    public async Task UpdateEntitlementTokensAsync(AuthorizationData authorizationData)
    {
        AuthorizationData = authorizationData;
        foreach (Func<AuthorizationData, Task> handler in OnEntitlementTokensUpdated?.GetInvocationList() ?? [])
        {
            await handler(authorizationData);
        }
    }
}
