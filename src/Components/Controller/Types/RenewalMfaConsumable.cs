using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Asks the user for the second factor while the claims token is renewed in the background.
/// </summary>
public class RenewalMfaConsumable : IConsumable
{
    public RenewalMfaConsumable(string otpMessage, Func<PostAuthenticationResponse, Task> onFinished, System.Action onExpired,
        System.Action onTimeout, Func<Task> onOtpGeneratingTimeout)
    {
        OtpMessage = otpMessage;
        OnFinished = onFinished;
        OnExpired = onExpired;
        OnTimeout = onTimeout;
        OnOtpGeneratingTimeout = onOtpGeneratingTimeout;
    }

    public string OtpMessage { get; }
    public Func<PostAuthenticationResponse, Task> OnFinished { get; }

    /// <summary>
    /// Called when the first authentication step has expired.
    /// </summary>
    public System.Action OnExpired { get; }

    public System.Action OnTimeout { get; }
    public Func<Task> OnOtpGeneratingTimeout { get; }
}
