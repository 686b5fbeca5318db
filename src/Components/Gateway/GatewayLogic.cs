/*
 * Process is called repeatedly with the current time and does one step per call. It first handles
 * a forced or lost connection, then opens a channel once the reconnect timer allows, and then
 * either waits for the result of the authorize request in flight or sends the current tokens.
 * _sent holds the request in flight and _authorized holds the tokens last accepted; both are
 * dropped together with the channel. ForceReconnect only sets a volatile flag, which the next
 * Process call consumes. Dispose closes the channel the same way a reconnect does.
 */
using System;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway;

/// <summary>
/// One gateway's control channel: connects, authorizes with the session's tokens and reconnects
/// on its back-off timers. A channel that is lost (or dropped by ForceReconnect) is opened again
/// when the reconnect timer is due; tokens the gateway has not taken yet are sent when the
/// reauthorize timer is due. A refused token is marked as ending now, so that it is renewed.
/// </summary>
public class GatewayLogic : IGatewayLogic
{
    private readonly string _siteId;
    private readonly string _gatewayName;
    private readonly string _debugName;
    private readonly ControlChannelFactory _controlChannelFactory;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceClaimsTokenConsumer;
    private readonly RetryTimer _reconnectTimer;
    private readonly RetryTimer _reauthorizeTimer;
    private ControlChannelClient _channel;
    /// <summary>
    /// Tokens of the authorize request in flight; while set, Process only polls for its result and
    /// sends nothing new.
    /// </summary>
    private AuthorizeContract _sent;
    /// <summary>
    /// Tokens the gateway last accepted on this channel; matching current tokens are not sent
    /// again.
    /// </summary>
    private AuthorizeContract _authorized;
    /// <summary>
    /// Volatile because ForceReconnect may set it from another thread while Process reads and
    /// clears it.
    /// </summary>
    private volatile bool _forceReconnect;

    public GatewayLogic(string siteId, string gatewayName, string debugName, ControlChannelFactory controlChannelFactory, ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceClaimsTokenConsumer, RetryTimer reconnectTimer, RetryTimer reauthorizeTimer)
    {
        _siteId = siteId;
        _gatewayName = gatewayName;
        _debugName = debugName;
        _controlChannelFactory = controlChannelFactory;
        _tokenProvider = tokenProvider;
        _deviceClaimsTokenConsumer = deviceClaimsTokenConsumer;
        _reconnectTimer = reconnectTimer;
        _reauthorizeTimer = reauthorizeTimer;
    }

    public void ForceReconnect()
    {
        _forceReconnect = true;
    }

    public void Process(Time currentTime)
    {
        // The flag is cleared even when there is no channel; then nothing is closed and the
        // reconnect timer alone decides when to connect.
        if (_forceReconnect || _channel is { IsDisconnected: true })
        {
            _forceReconnect = false;
            if (_channel != null)
            {
                Log.Info(_debugName.CreateCallerLog($"Control channel to '{_gatewayName}' is closed; reconnecting."));
                CloseChannel();
                // Restarting the back-off here makes the next channel wait for the reconnect timer
                // instead of reopening on this same call.
                _reconnectTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
            }
        }

        if (_channel == null)
        {
            // Without a channel there is nothing to authorize, so the call ends until the
            // reconnect timer is due.
            if (!_reconnectTimer.HasTimedOut(currentTime))
            {
                return;
            }

            _channel = _controlChannelFactory.Create(this);
            // A fresh channel starts with the reauthorize back-off reset, so earlier refusals on
            // the old channel do not delay its first authorization.
            _reauthorizeTimer.Reset();
        }

        // At most one authorize request is in flight; its result must be collected before current
        // tokens are compared or sent.
        if (_sent != null)
        {
            CollectAuthorization(currentTime);
            return;
        }

        AuthorizeContract tokens = CurrentTokens();
        // Tokens are sent only when both required tokens exist, they differ from the accepted set,
        // and the back-off is due. For example, after the claims token is renewed, ClaimsToken no
        // longer matches _authorized, so the new set goes out on the next due call.
        if (tokens == null || SameTokens(tokens, _authorized) || !_reauthorizeTimer.HasTimedOut(currentTime))
        {
            return;
        }

        Log.Info(_debugName.CreateCallerLog($"Authorizing at '{_gatewayName}'."));
        // _sent is set before the call, so the next Process goes to CollectAuthorization instead
        // of sending again.
        _sent = tokens;
        _channel.Authorize(tokens);
    }

    public void Dispose()
    {
        CloseChannel();
    }

    private void CollectAuthorization(Time currentTime)
    {
        if (!_channel.RequestHandler.ResultCollected())
        {
            return;
        }

        // _sent is cleared before the result is read, so every outcome, including an exception,
        // allows a new attempt later.
        AuthorizeContract sent = _sent;
        _sent = null;
        try
        {
            if (_channel.RequestHandler.GetResult())
            {
                Log.Info(_debugName.CreateCallerLog($"Authorized at '{_gatewayName}'."));
                _authorized = sent;
                // Success resets both back-offs and returns before the restart at the end; a false
                // result and every caught exception fall through to that restart.
                _reauthorizeTimer.Reset();
                _reconnectTimer.Reset();
                return;
            }

            Log.Warn(_debugName.CreateCallerLog($"'{_gatewayName}' did not authorize the session."));
        }
        catch (TokenException exception)
        {
            Log.Warn(_debugName.CreateCallerLog($"'{_gatewayName}' refused token [{exception.TokenId}]: {exception.Message}"));
            _tokenProvider.UpdateTokenId(exception.TokenId, 0);
        }
        catch (InvalidDeviceClaimsException exception)
        {
            Log.Warn(_debugName.CreateCallerLog($"'{_gatewayName}' refused the device claims: {exception.Message}"));
        }
        catch (Exception exception)
        {
            Log.Warn(_debugName.CreateCallerLog($"Authorization at '{_gatewayName}' failed: {exception.Message}"));
        }

        _reauthorizeTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
    }

    /// <summary>
    /// Null while there is no claims token or no entitlement token of the site.
    /// </summary>
    private AuthorizeContract CurrentTokens()
    {
        string claimsToken = _tokenProvider.ClaimsToken?.Token;
        string entitlementToken = _tokenProvider.GetEntitlementToken(_siteId)?.Token;
        if (claimsToken == null || entitlementToken == null)
        {
            return null;
        }

        DeviceClaimsToken deviceClaimsToken = _deviceClaimsTokenConsumer?.DeviceClaimsToken;
        return new AuthorizeContract
        {
            ClaimsToken = claimsToken,
            EntitlementToken = entitlementToken,
            UntrustedClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
        };
    }

    private static bool SameTokens(AuthorizeContract tokens, AuthorizeContract other)
    {
        // A null other means nothing is authorized yet, so the tokens count as different; a
        // missing device claims token on both sides compares equal.
        return other != null && tokens.ClaimsToken == other.ClaimsToken && tokens.EntitlementToken == other.EntitlementToken
               && tokens.UntrustedClaimsToken == other.UntrustedClaimsToken;
    }

    /// <summary>
    /// Dropping _sent and _authorized with the channel makes the next channel authorize from
    /// scratch with all tokens.
    /// </summary>
    private void CloseChannel()
    {
        _channel?.Dispose();
        _channel = null;
        _sent = null;
        _authorized = null;
    }
}
