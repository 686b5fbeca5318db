using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The second factor of a sign-in on a new device, of the kind of seed the controller's
/// on-boarding OTP initialization gave.
/// </summary>
public abstract class LoginMfaAction(string otpMessage, IOtpSeed seed) : OnboardingLoginAction
{
    public string OtpMessage { get; } = otpMessage;

    /// <summary>
    /// Replaced when an expired RADIUS challenge is initialized again.
    /// </summary>
    public IOtpSeed Seed { get; set; } = seed;
}
