using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Once the security key asks for its PIN, the sign-in asks for it too.
/// </summary>
public class LoginMfaFido2Action(string otpMessage, IOtpSeed seed) : LoginMfaAction(otpMessage, seed)
{
    public string? Pin { get; set; }

    public bool PinRequired { get; set; }
}
