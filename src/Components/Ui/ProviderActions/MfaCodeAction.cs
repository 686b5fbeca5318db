using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks for a code: of a new secret (shown with its seed), of a RADIUS challenge, or of an
/// already enrolled one.
/// </summary>
public class MfaCodeAction(string id, string message, string? groupId, RemedyProperties remedyProperties, IOtpSeed seed)
    : OtpAction(id, message, groupId, remedyProperties, seed)
{
    public string? Otp { get; set; }

    public override string Type => "mfaCode";
}
