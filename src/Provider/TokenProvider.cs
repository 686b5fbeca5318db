using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds the tokens of the signed-in user. A new claims token is Valid; new entitlement tokens
/// are announced to OnEntitlementTokensUpdated without holding up the caller. A token is Expiring
/// once four fifths of its lifetime (counted from when it arrived) have passed, or when a gateway
/// says it ends soon, and Expired at its end.
/// </summary>
public class TokenProvider : ITokenProvider
{
    private const double ExpiringAfterLifetimeShare = 0.8;

    private ClaimsToken _claimsToken;
    private AuthorizationData _authorizationData;
    private AuthenticationData _authenticationData;
    private TokenValidity _claimsTokenValidity;
    private TokenValidity _entitlementTokensValidity;
    private (DateTime Expiring, DateTime Expires) _claimsTokenEnd = (DateTime.MaxValue, DateTime.MaxValue);
    private (DateTime Expiring, DateTime Expires) _entitlementTokensEnd = (DateTime.MaxValue, DateTime.MaxValue);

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
                OnClaimsTokenUpdated?.Invoke(null);
                return;
            }

            _claimsTokenEnd = End(value.Info.IssuedAt, value.Info.Expires);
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
            _entitlementTokensEnd = value.Tokens.Select(token => End(token.IssuedAt, token.Expires)).DefaultIfEmpty(End(0, 0)).Min();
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

    /// <summary>
    /// Reading it when the claims token has just run out raises OnClaimsTokenExpired.
    /// </summary>
    public TokenValidity ClaimsTokenValidity
    {
        get
        {
            TokenValidity validity = Validity(_claimsTokenValidity, _claimsTokenEnd);
            if (validity == TokenValidity.Expired)
            {
                ClaimsTokenValidity = validity;
            }

            return validity;
        }
        set
        {
            bool expired = value == TokenValidity.Expired && _claimsTokenValidity != TokenValidity.Expired;
            _claimsTokenValidity = value;
            if (expired)
            {
                Log.Info($"The claims token [{_claimsToken?.Info}] has expired.");
                OnClaimsTokenExpired?.Invoke();
            }
        }
    }

    public TokenValidity EntitlementTokensValidity
    {
        get => Validity(_entitlementTokensValidity, _entitlementTokensEnd);
        set => _entitlementTokensValidity = value;
    }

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
    /// The claims or entitlement token of that id is Expiring from now, and Expired once timeLeft
    /// has passed, so that it is renewed.
    /// </summary>
    public void UpdateTokenId(string tokenId, int timeLeft)
    {
        var expires = DateTime.UtcNow.AddSeconds(timeLeft);
        if (tokenId != null && tokenId == _claimsToken?.Info?.TokenId)
        {
            _claimsTokenEnd = (DateTime.UtcNow, expires < _claimsTokenEnd.Expires ? expires : _claimsTokenEnd.Expires);
        }
        else if (tokenId != null && _authorizationData?.Tokens.Any(token => token.TokenId == tokenId) == true)
        {
            _entitlementTokensEnd = (DateTime.UtcNow, expires < _entitlementTokensEnd.Expires ? expires : _entitlementTokensEnd.Expires);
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
        _claimsTokenEnd = _entitlementTokensEnd = End(0, 0);
    }

    /// <summary>
    /// The lifetime is counted from now, so that a clock apart from the controller's does not
    /// matter; a token without an expiry never ends.
    /// </summary>
    private static (DateTime Expiring, DateTime Expires) End(long issuedAt, long expires)
    {
        if (expires <= 0)
        {
            return (DateTime.MaxValue, DateTime.MaxValue);
        }

        var lifetime = TimeSpan.FromSeconds(expires - (issuedAt > 0 ? issuedAt : DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        return (DateTime.UtcNow + lifetime * ExpiringAfterLifetimeShare, DateTime.UtcNow + lifetime);
    }

    private static TokenValidity Validity(TokenValidity validity, (DateTime Expiring, DateTime Expires) end)
    {
        var now = DateTime.UtcNow;
        return validity == TokenValidity.Expired || now >= end.Expires ? TokenValidity.Expired
            : validity == TokenValidity.Expiring || now >= end.Expiring ? TokenValidity.Expiring
            : TokenValidity.Valid;
    }
}
