using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Prompt for an external password, carrying a Name alongside the remedy properties.
/// </summary>
public class EnterPasswordExternalAction : UserAction
{
    public RemedyProperties RemedyProperties { get; }

    public string Name { get; }

    public override string Type => "enterPasswordExternal";
}
