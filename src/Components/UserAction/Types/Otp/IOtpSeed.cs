namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// What the controller answers when an OTP is initialized.
/// </summary>
public interface IOtpSeed
{
}
