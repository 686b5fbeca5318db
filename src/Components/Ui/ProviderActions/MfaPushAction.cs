using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to start a push; the check waits for the approval on the user's device.
/// </summary>
public class MfaPushAction(string id, string message, string? groupId, RemedyProperties remedyProperties, IOtpSeed seed)
    : OtpAction(id, message, groupId, remedyProperties, seed)
{
    public override string Type => "mfaPush";
}
