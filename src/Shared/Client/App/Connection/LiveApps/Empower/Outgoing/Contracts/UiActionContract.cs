using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// A pending action as the UI shows it. Login actions have no id or type of their own: their type
/// is their class name, and only a second factor's has a message, the controller's.
/// </summary>
public class UiActionContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("errorMessage")]
    public string ErrorMessage { get; set; }

    /// <summary>
    /// 402 for the licence error; 0 otherwise.
    /// </summary>
    [JsonPropertyName("errorCode")]
    public int ErrorCode { get; set; }

    /// <summary>
    /// What the controller's OTP initialization gave a one-time-password prompt: a new secret to
    /// enrol, a RADIUS challenge's message, a push's timeout or a FIDO2 challenge.
    /// </summary>
    [JsonPropertyName("seed")]
    public object Seed { get; set; }

    /// <summary>
    /// A certificate login's certificates: the name of each by its id (thumbprint), to select one.
    /// </summary>
    [JsonPropertyName("certificates"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string> Certificates { get; set; }

    /// <summary>
    /// A certificate login asks for the PIN of the selected certificate.
    /// </summary>
    [JsonPropertyName("showPinUi")]
    public bool ShowPinUi { get; set; }

    /// <summary>
    /// An external login waits for the browser's sign-in.
    /// </summary>
    [JsonPropertyName("loginInProgress")]
    public bool LoginInProgress { get; set; }

    public static UiActionContract FromAction(IAction action)
    {
        var userAction = action as UserAction;
        return new UiActionContract
        {
            Id = (action as IUserAction)?.Id,
            Type = userAction?.Type ?? action.PrintClassName(),
            Message = userAction?.Message ?? (action as LoginMfaAction)?.OtpMessage,
            ErrorMessage = (action as Logic.Components.Ui.Action)?.ErrorMessage?.Message,
            ErrorCode = (action as Logic.Components.Ui.Action)?.ErrorMessage?.Code ?? 0,
            Seed = (action as OtpAction)?.Seed ?? (action as LoginMfaAction)?.Seed,
            Certificates = (action as CertificateLoginAction)?.Certificates?.ToDictionary(certificate => certificate.Id, certificate => certificate.Name),
            ShowPinUi = (action as CertificateLoginAction)?.ShowPinUi ?? false,
            LoginInProgress = (action as ExternalLoginAction)?.LoginInProgress ?? false,
        };
    }
}
