using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The OTP is already set up for the user; only the input type is known.
/// </summary>
public class NoSeed : IOtpSeed
{
    public NoSeed(OtpInputType inputType)
    {
        InputType = inputType;
    }

    public OtpInputType InputType { get; }
}
