/*
 * Receives JSON-RPC calls from the control channel through StreamJsonRpc, turns each payload into
 * a typed contract, and forwards a domain object to the IControlChannelRemedyEvents receiver given
 * to the constructor. Most handlers take the raw params as a JsonNode and go through
 * ConvertToContract, which reports a null result to the caller as an invalid-request error. Remedy
 * actions arrive either one by one on their own methods or bundled in a one-of group, and both
 * paths feed the same receiver calls. The send-logs handler turns receiver failures into
 * RemoteInvocationException so the remote side gets a JSON-RPC error.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using StreamJsonRpc;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Utility;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelClientRpcService
{
    /// <summary>
    /// These four values are both the RPC method names of the single-action handlers and the Type
    /// values matched in the one-of switch, so changing one changes both paths.
    /// </summary>
    private const string DisplayMessagePath = "display-message";
    private const string OtpAuthenticationPath = "otp-authentication";
    private const string PasswordAuthenticationPath = "password-authentication";
    private const string ReasonPath = "reason";

    /// <summary>
    /// Every decoded notification goes to this receiver, and the class keeps no other state.
    /// </summary>
    private readonly IControlChannelRemedyEvents _receiver;

    public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
    {
        _receiver = receiver;
    }

    /// <summary>
    /// UseSingleObjectParameterDeserialization makes StreamJsonRpc pass the whole params object as
    /// one argument, so the JsonNode is read later with System.Text.Json in ConvertToContract.
    /// </summary>
    [JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
    public void GatewayConfigRelay(JsonNode node)
    {
        var contract = ConvertToContract<GatewayConfigRelayContract>(node);
        Debug.Log.Debug($"Received gateway config relay with '{contract.Gateways.Count}' gateways");
        _receiver.HandleGatewayConfigRelay(new GatewayConfigRelay(contract.Gateways));
    }

    [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
    public async Task RemedyActionsOneOfAsync(JsonNode node)
    {
        var contract = ConvertToContract<OneOfContract>(node);
        Debug.Log.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions.Count}");
        // Actions run in list order and each handler is awaited before the next starts. A Type
        // matching none of the four constants is skipped without any error.
        foreach (var remedy in contract.Actions)
        {
            switch (remedy.Type)
            {
                case DisplayMessagePath:
                    await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(remedy.Message, remedy.ActionIdentifier, contract.GroupId));

                    break;
                case OtpAuthenticationPath:
                    // The OTP path converts ProviderId to a Guid, the password path passes
                    // ProviderId as received, and the reason path uses Guid.Empty. In a one-of
                    // group the name always comes from the group's DisplayName, not from
                    // ParseRemedyName.
                    await _receiver.HandleOtpAsync(new RemedyOtp(remedy.Message, new RemedyProperties(remedy.ClaimSuffix, new Guid(remedy.ProviderId), contract.DisplayName), remedy.ActionIdentifier, contract.GroupId));

                    break;
                case PasswordAuthenticationPath:
                    await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(remedy.Message, new RemedyProperties(remedy.ClaimSuffix, remedy.ProviderId, contract.DisplayName), remedy.ActionIdentifier, contract.GroupId));

                    break;
                case ReasonPath:
                    await _receiver.HandleReasonAsync(new RemedyReason(remedy.Message, new RemedyProperties(remedy.ClaimSuffix, Guid.Empty, contract.DisplayName), remedy.ActionIdentifier, contract.GroupId));

                    break;
            }
        }
    }

    [JsonRpcMethod(DisplayMessagePath, UseSingleObjectParameterDeserialization = true)]
    public async Task DisplayMessageAsync(JsonNode node)
    {
        var contract = ConvertToContract<DisplayMessageContract>(node);
        Debug.Log.Debug($"Display Message '{contract.Message}'");
        // A standalone request has no group, so null is passed as the group id where the one-of
        // path passes contract.GroupId.
        await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier, null));
    }

    [JsonRpcMethod(OtpAuthenticationPath, UseSingleObjectParameterDeserialization = true)]
    public async Task OtpAuthenticationAsync(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Debug.Log.Debug($"On Otp '{contract.ProviderId}'");
        // The single-action OTP path builds the same RemedyOtp as the one-of path, but it takes
        // the name from ParseRemedyName.
        await _receiver.HandleOtpAsync(new RemedyOtp(contract.Message, new RemedyProperties(contract.ClaimSuffix, new Guid(contract.ProviderId), ParseRemedyName(contract)), contract.ActionIdentifier, null));
    }

    [JsonRpcMethod(PasswordAuthenticationPath, UseSingleObjectParameterDeserialization = true)]
    public async Task PasswordAuthenticationAsync(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Debug.Log.Debug($"On EnterPassword '{contract.Message}'");
        await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(contract.Message, new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)), contract.ActionIdentifier, null));
    }

    [JsonRpcMethod(ReasonPath, UseSingleObjectParameterDeserialization = true)]
    public async Task ReasonAsync(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Debug.Log.Debug($"On Reason '{contract.Message}'");
        await _receiver.HandleReasonAsync(new RemedyReason(contract.Message, new RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)), contract.ActionIdentifier, null));
    }

    [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
    public void TokenRenewalNotification(JsonNode node)
    {
        var contract = ConvertToContract<TokenRenewalNotificationContract>(node);
        Debug.Log.Debug($"On Token renewal notification '{contract.Id}'");
        _receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
    }

    [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
    public void TokenRevocation(JsonNode node)
    {
        var contract = ConvertToContract<TokenRevocationContract>(node);
        Debug.Log.Debug($"On Token revocation notification '{contract.Id}'");
        _receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
    }

    [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
    public void SessionRemoved(JsonNode node)
    {
        var contract = ConvertToContract<SessionRemovedContract>(node);
        Debug.Log.Debug($"On Session removed notification '{contract.Reason}'");
        _receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
    }

    /// <summary>
    /// This handler has no single-object flag, so StreamJsonRpc binds the request to a typed
    /// dictionary and ConvertToContract is not used. Any entry's value may be null.
    /// </summary>
    [JsonRpcMethod("app-update")]
    public void AppUpdate(Dictionary<string, AppContract?> apps)
    {
        // The check means the dictionary is serialized only when a debug message would actually be
        // written.
        if (Debug.Log.IsDebugEnabled)
        {
            Debug.Log.Debug($"On Apps Update notification '{Utility.Json.Serializer.ToJson(apps)}'");
        }

        _receiver.HandleAppUpdate(new AppsContract { Apps = apps });
    }

    [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
    public void SendLogs(JsonNode node)
    {
        if (Debug.Log.IsDebugEnabled)
        {
            // The raw node is logged before conversion, so a payload that later fails
            // ConvertToContract still shows up in the debug log.
            Debug.Log.Debug($"On Send Logs notification '{Utility.Json.Serializer.ToJson(node)}'");
        }

        var contract = ConvertToContract<SendLogsContract>(node);
        try
        {
            // ControlChannelReceiver returns as soon as it has started collecting in the
            // background. Errors during collection are logged there and do not reach these catch
            // blocks.
            _receiver.HandleSendLogs(contract.Id, contract.Hostname);
        }
        catch (NotImplementedException)
        {
            throw new RemoteInvocationException("Log collection is not supported on this Client.", -33000, errorData: null);
        }
        catch (Exception e)
        {
            const string message = "Failed to collect logs. ";
            Debug.Log.Error($"{message}{e.ToString()}");
            throw new RemoteInvocationException($"{message}{e.Message}", -32000, errorData: null);
        }
    }

    /// <summary>
    /// Name wins when it has text, and a null or empty Name falls back to DisplayName. For example,
    /// Name "" with DisplayName "Portal" gives "Portal".
    /// </summary>
    private static string ParseRemedyName(RemedyContract contract)
    {
        if (string.IsNullOrEmpty(contract.Name))
        {
            return contract.DisplayName;
        }

        return contract.Name;
    }

    /// <summary>
    /// Deserialize uses default System.Text.Json options. Only a null result, such as a JSON null
    /// literal, is mapped here to RemoteInvocationException with code -32600. Exceptions thrown by
    /// the deserializer itself propagate unchanged.
    /// </summary>
    private static T ConvertToContract<T>(JsonNode node)
    {
        var contract = node.Deserialize<T>();
        if (contract is null)
        {
            Debug.Log.Warn("Failed to convert control channel contract.");
            throw new RemoteInvocationException("Invalid request", -32600, errorData: null);
        }
        return contract;
    }
}
