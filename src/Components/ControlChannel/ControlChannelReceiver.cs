/*
 * Applies the notifications decoded by the RPC service to one site's client state. Remedy actions
 * go to the remedy consumer with a single shared ConsumableProperties instance, and token renewal,
 * revocation and session removal all become UpdateTokenId calls. A gateway relay rewrites the
 * gateway list of the site's entitlement token and then calls GatewaysUpdated. App updates replace
 * the client app source, and send-logs packages logs in the background and hands the archive to
 * the token provider.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility;
using Shared.Client.Tokens;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using ControlChannelGatewayContract = Shared.Client.Logic.Components.ControlChannel.Contracts.GatewayUpdateContract;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelReceiver : IControlChannelRemedyEvents
{
    private readonly string _siteId;
    private readonly string _debugName;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly ITokenProvider _tokenProvider;
    /// <summary>
    /// One instance is created per receiver and passed to every ConsumeAsync call, so all remedy
    /// actions for this site share the same properties object.
    /// </summary>
    private readonly ConsumableProperties _remedyProps;
    private readonly ClientAppSource _clientAppSource;
    private readonly LogPackageHandler _logPackageHandler;

    public ControlChannelReceiver(string siteId, string debugName, IRemedyConsumer remedyConsumer, ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
    {
        _siteId = siteId;
        _debugName = debugName;
        _remedyConsumer = remedyConsumer;
        _tokenProvider = tokenProvider;
        _clientAppSource = clientAppSource;
        _logPackageHandler = logPackageHandler;
        _remedyProps = new ConsumableProperties();
    }

    public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay)
    {
        Log.Info($"Gateway config relay is received by '{_debugName}'. {gatewayConfigRelay}");
        // Without an entitlement token for the site, the relay is logged and dropped and the
        // gateways stay as they were.
        var token = _tokenProvider.GetEntitlementToken(_siteId);
        if (token is null)
        {
            Log.Warn(_debugName.CreateCallerLog($"Could not find entitlement for site with id '{_siteId}'"));
            return;
        }
        var gateways = token.SiteInfo.Gateways;
        if (!gateways.Any())
        {
            Log.Warn(_debugName.CreateCallerLog($"No gateways found for site with id '{_siteId}'. Cannot process gateway config relay."));
            return;
        }
        // The relay carries only name, hostname and weight, so the first existing gateway's VPN
        // protocol is copied to every new entry. An empty list leaves no protocol to copy, which
        // is why it aborts above. For example, existing [A (protocol P), B] with relay [X, Y, Z]
        // becomes X, Y, Z, each with protocol P.
        var vpnProtocol = gateways.First().VpnProtocol;

        var configRelayGateways = gatewayConfigRelay.Gateways;
        // The list held by the token is modified in place rather than replaced, and
        // GatewaysUpdated is called only after the new entries have been added.
        gateways.Clear();
        gateways.AddRange(configRelayGateways.Select(gateway => new GatewayInfo
        {
            Host = gateway.Hostname,
            Name = gateway.Name,
            VpnProtocol = vpnProtocol,
            Weight = gateway.Weight
        }));

        _tokenProvider.GatewaysUpdated();
    }

    public async Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage)
    {
        Log.Info($"Display Message remedy action is received by '{_debugName}'. {displayMessage}");
        await _remedyConsumer.ConsumeAsync(displayMessage, _remedyProps);
    }

    public async Task HandleOtpAsync(RemedyOtp otp)
    {
        Log.Info($"OTP remedy action is received by '{_debugName}'. {otp}");
        await _remedyConsumer.ConsumeAsync(otp, _remedyProps);
    }

    public async Task HandleReasonAsync(RemedyReason reason)
    {
        Log.Info($"Reason remedy action is received by '{_debugName}'. {reason}");
        await _remedyConsumer.ConsumeAsync(reason, _remedyProps);
    }

    public async Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword)
    {
        Log.Info($"Password remedy action is received by '{_debugName}'. {enterPassword}");
        await _remedyConsumer.ConsumeAsync(enterPassword, _remedyProps);
    }

    public void HandleTokenRevocation(TokenRevocation tokenRevocation)
    {
        Log.Info($"Token revocation for [{tokenRevocation.TokenId}] is received by '{_debugName}'. Will update the token.");
        // Revocation and renewal both pass the token id and time left to UpdateTokenId in the same
        // way.
        _tokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
    }

    public void HandleTokenRenewal(TokenRenewal tokenRenewal)
    {
        Log.Info($"Token renewal for [{tokenRenewal.TokenId}] is received by '{_debugName}'. Will update the token.");
        _tokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
    }

    public void HandleSessionRemoved(SessionRemoved reason)
    {
        // The token id comes from the current claims token, not from the notification. It is
        // updated with zero time left.
        var tokenId = _tokenProvider.ClaimsToken.Info.TokenId;
        Log.Info($"Session removed for [{tokenId}] is received by '{_debugName}'. Will update the token if not logging out.");
        _tokenProvider.UpdateTokenId(tokenId, 0);
    }

    public void HandleAppUpdate(Contracts.AppsContract appsContract)
    {
        var token = _tokenProvider.GetEntitlementToken(_siteId);
        if (token is null)
        {
            Log.Warn(_debugName.CreateCallerLog($"Could not find entitlement for site with id '{_siteId}'"));
            return;
        }
        // The app list is parsed under the site's name and replaces ClientApps completely. If
        // there is no token, the existing apps stay unchanged.
        _clientAppSource.ClientApps = Logic.Components.ClientApps.ClientAppParser.ParseSiteApps(token.SiteInfo.Name, appsContract);
    }

    public void HandleSendLogs(string id, string hostname)
    {
        Log.Info($"Sends logs received by '{_debugName}'.");
        // The method returns as soon as the task is started, so the RPC caller sees success before
        // any logs are collected. When saving finishes, the result is published by assigning the
        // tuple to SendLogs, and any failure is only logged.
        Task.Run(async () =>
        {
            try
            {
                var archivePath = await _logPackageHandler.SaveLogsAsync()
                    .ConfigureAwait(false);

                _tokenProvider.SendLogs = (_debugName, id, hostname, archivePath);
            }
            catch (Exception e)
            {
                const string message = "Failed to collect logs. ";
                Log.Error($"{message}{e.ToString()}");
            }
        });
    }
}
