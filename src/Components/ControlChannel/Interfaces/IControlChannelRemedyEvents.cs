using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// What the control channel's RPC service hands on, one member per server event.
/// </summary>
public interface IControlChannelRemedyEvents
{
    void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);

    Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage);

    Task HandleOtpAsync(RemedyOtp otp);

    Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword);

    Task HandleReasonAsync(RemedyReason reason);

    void HandleTokenRenewal(TokenRenewal tokenRenewal);

    void HandleTokenRevocation(TokenRevocation tokenRevocation);

    void HandleSessionRemoved(SessionRemoved reason);

    void HandleAppUpdate(AppsContract appsContract);

    /// <summary>
    /// Throws NotImplementedException where log collection is not supported.
    /// </summary>
    void HandleSendLogs(string id, string hostname);
}
