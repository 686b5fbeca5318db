using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds the tokens of the signed-in user. A new claims token is Valid; new entitlement tokens
/// are announced to OnEntitlementTokensUpdated without holding up the caller.
/// </summary>
public class TokenProvider : ITokenProvider
{
    private ClaimsToken _claimsToken;
    private AuthorizationData _authorizationData;
    private AuthenticationData _authenticationData;

    public event Action<ClaimsToken> OnClaimsTokenUpdated;
    public event Action OnClaimsTokenExpired;
    public event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;
    public event Action OnGatewaysUpdated;
    public event Action<string, string, string> OnSendLogs;

    public ClaimsToken ClaimsToken
    {
        get => _claimsToken;
        set
        {
            _claimsToken = value;
            if (value == null)
            {
                return;
            }

            ClaimsTokenValidity = TokenValidity.Valid;
            OnClaimsTokenUpdated?.Invoke(value);
        }
    }

    public AuthorizationData AuthorizationData
    {
        get => _authorizationData;
        set
        {
            _authorizationData = value;
            if (value == null)
            {
                return;
            }

            Log.Info($"New entitlement tokens for: {string.Join(", ", value.Tokens.Select(token => token.SiteInfo?.Name))}");
            EntitlementTokensValidity = TokenValidity.Valid;
            _ = NotifyEntitlementTokensUpdatedAsync(value);
        }
    }

    /// <summary>
    /// An authentication's answer brings the new claims token.
    /// </summary>
    public AuthenticationData AuthenticationData
    {
        get => _authenticationData;
        set
        {
            _authenticationData = value;
            if (value != null)
            {
                ClaimsToken = value.ClaimsToken;
            }
        }
    }

    public TokenValidity ClaimsTokenValidity { get; set; }

    public TokenValidity EntitlementTokensValidity { get; set; }

    public (string, string, string, string) SendLogs
    {
        set
        {
            (string debugName, string id, string hostname, string archivePath) = value;
            Log.Info($"Log package '{archivePath}' for '{id}' at '{hostname}' from '{debugName}' to upload.");
            OnSendLogs?.Invoke(id, hostname, archivePath);
        }
    }

    private async Task NotifyEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        try
        {
            await AsyncEvent.InvokeAsync(OnEntitlementTokensUpdated, authorizationData).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Error($"Handling new entitlement tokens failed: {e}");
        }
    }

    public EntitlementToken GetEntitlementToken(string siteId) =>
        _authorizationData?.Tokens.Find(token => token.SiteInfo?.Name == siteId);

    /// <summary>
    /// The claims or entitlement token of that id is Expiring when it ends later, Expired when it
    /// ends now, so that it is renewed.
    /// </summary>
    public void UpdateTokenId(string tokenId, int timeLeft)
    {
        TokenValidity validity = timeLeft > 0 ? TokenValidity.Expiring : TokenValidity.Expired;
        if (tokenId != null && tokenId == _claimsToken?.Info?.TokenId)
        {
            ClaimsTokenValidity = validity;
        }
        else if (tokenId != null && _authorizationData?.Tokens.Any(token => token.TokenId == tokenId) == true)
        {
            EntitlementTokensValidity = validity;
        }
        else
        {
            Log.Info($"No token with id '{tokenId}' to update.");
        }
    }

    public void GatewaysUpdated() => OnGatewaysUpdated?.Invoke();

    public void CleanUp()
    {
        _claimsToken = null;
        _authorizationData = null;
        _authenticationData = null;
    }
}
