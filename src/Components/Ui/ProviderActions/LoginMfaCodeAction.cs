/*
 * A second-factor action holding the typed code, which LoginLogic sends as the one-time password.
 */
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class LoginMfaCodeAction(string otpMessage, IOtpSeed seed) : LoginMfaAction(otpMessage, seed)
{
    public string? Otp { get; set; }
}
