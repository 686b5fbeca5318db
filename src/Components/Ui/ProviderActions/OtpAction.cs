using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A gateway's one-time-password prompt, of the kind of seed the controller initialized. While
/// the user's answer is checked with the controller in the background, StopTaskAsync makes that
/// check drop the answer that still arrives.
/// </summary>
public abstract class OtpAction : UserAction
{
    protected OtpAction(string id, string message, string? groupId, RemedyProperties remedyProperties, IOtpSeed seed)
        : base(id, message, null, groupId, false)
    {
        RemedyProperties = remedyProperties;
        Seed = seed;
    }

    public RemedyProperties RemedyProperties { get; }

    /// <summary>
    /// Replaced when an expired RADIUS challenge is initialized again.
    /// </summary>
    public IOtpSeed Seed { get; set; }

    public bool Stopped { get; private set; }

    public Task StopTaskAsync()
    {
        Stopped = true;
        return Task.CompletedTask;
    }

    public OtpRequestInformation CreateRequestInformation(string otp) => new()
    {
        RemedyProperties = RemedyProperties,
        Otp = otp,
        State = (Seed as RadiusChallenge)?.State,
        SendPassword = Seed is PushOtp { SendPassword: true },
        Push = Seed is PushOtp,
        FIDO2 = Seed is FIDO2Otp,
        Timeout = (Seed as OtpSeedWithTimeout)?.Timeout ?? 0,
    };
}
