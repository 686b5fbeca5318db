using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// The in-memory store of the claims and entitlement tokens, their validity and the
/// authentication data.
/// </summary>
public interface ITokenProvider
{
    event System.Action<ClaimsToken> OnClaimsTokenUpdated;
    event System.Action OnClaimsTokenExpired;
    event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    /// <summary>
    /// Raised by GatewaysUpdated.
    /// </summary>
    event System.Action OnGatewaysUpdated;

    /// <summary>
    /// Raised with each log upload job set on SendLogs: (id, controller host name, archive path).
    /// </summary>
    event System.Action<string, string, string> OnSendLogs;

    ClaimsToken ClaimsToken { get; set; }
    AuthorizationData AuthorizationData { get; set; }
    AuthenticationData AuthenticationData { get; set; }
    TokenValidity ClaimsTokenValidity { get; set; }
    TokenValidity EntitlementTokensValidity { get; set; }

    /// <summary>
    /// A log upload job: (debug name, id, controller host name, archive path).
    /// </summary>
    (string, string, string, string) SendLogs { set; }

    EntitlementToken GetEntitlementToken(string siteId);

    /// <summary>
    /// Marks the token with this id as ending in timeLeft seconds (0: now).
    /// </summary>
    void UpdateTokenId(string tokenId, int timeLeft);

    /// <summary>
    /// A site's gateway list was changed in place.
    /// </summary>
    void GatewaysUpdated();

    void CleanUp();
}
