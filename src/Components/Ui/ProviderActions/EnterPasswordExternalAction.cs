using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Prompt for an external password, carrying a Name alongside the remedy properties.
/// </summary>
public class EnterPasswordExternalAction : UserAction
{
    public EnterPasswordExternalAction(string id, string message, string? groupId, RemedyProperties remedyProperties, string name)
        : base(id, message, null, groupId, false)
    {
        RemedyProperties = remedyProperties;
        Name = name;
    }

    public RemedyProperties RemedyProperties { get; }

    public string Name { get; }

    /// <summary>
    /// The provider's sign-in link, once the answer brought it; its callback answers this prompt.
    /// </summary>
    public string? SamlLink { get; set; }

    /// <summary>
    /// The token of the sign-in's callback, until the prompt is answered again without it.
    /// </summary>
    public string? SamlResponse { get; set; }

    public override string Type => "enterPasswordExternal";
}
