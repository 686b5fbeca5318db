using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user why they need the access the gateway asks a reason for.
/// </summary>
public class ReasonAction(string id, string message, string? groupId, RemedyProperties remedyProperties)
    : UserAction(id, message, null, groupId, false)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;

    public string? Reason { get; set; }

    public override string Type => "reason";
}
