using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerOtp
{
    /// <summary>
    /// The display text for a refused OTP, push or FIDO2 answer.
    /// </summary>
    public static string GetOtpErrorMessage(bool isPush, bool isFido2, bool isInvalidInput)
    {
        if (isPush)
        {
            return DisplayMessages.PushOtpFailed;
        }

        if (isFido2)
        {
            return DisplayMessages.Fido2Failed;
        }

        return isInvalidInput ? DisplayMessages.InvalidOtp : DisplayMessages.OtpFailed;
    }
}
