using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to answer the controller's challenge with a security key; once the key asks
/// for its PIN, the prompt asks for it too.
/// </summary>
public class MfaFido2Action(string id, string message, string? groupId, RemedyProperties remedyProperties, IOtpSeed seed)
    : OtpAction(id, message, groupId, remedyProperties, seed)
{
    public string? Pin { get; set; }

    public bool PinRequired { get; set; }

    public override string Type => PinRequired ? "mfaFido2Pin" : "mfaFido2";
}
