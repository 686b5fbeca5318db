/*
 * Prompt for a credentials password that carries the remedy properties; Password stays null until
 * it is set.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCredentialsAction : UserAction
{
    public EnterPasswordCredentialsAction(string id, string message, string? groupId, RemedyProperties remedyProperties)
        : base(id, message, null, groupId, false)
    {
        RemedyProperties = remedyProperties;
    }

    public RemedyProperties RemedyProperties { get; }

    public string? Password { get; set; }

    /// <summary>
    /// Prints *** for a set password and nothing for a null one, so the password text never appears
    /// in this string.
    /// </summary>
    public override string ToString() => $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {(Password is null ? null : "***")}";

    public override string Type => "enterPasswordCredentials";
}
