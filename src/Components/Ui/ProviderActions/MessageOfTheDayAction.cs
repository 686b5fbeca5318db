/*
 * Every instance uses the id message-of-the-day and no group; Collective is stored as given and
 * may be null.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class MessageOfTheDayAction : UserAction
{
    public readonly string? Collective;
    private const string FixedId = "message-of-the-day";

    public MessageOfTheDayAction(string? collective, string message)
        : base(FixedId, message, null, null, false)
    {
        Collective = collective;
    }

    public override string ToString() => $"Message: {Message}";

    public override string Type => "messageOfTheDay";
}
