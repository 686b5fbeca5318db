/*
 * A user action that only shows a text message within a group; its type tag is displayMessage.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class DisplayMessageAction : UserAction
{
    public DisplayMessageAction(string id, string message, string groupId)
        : base(id, message, null, groupId, false)
    {
    }

    public override string ToString() => $"Message: {Message}";

    public override string Type => "displayMessage";
}
