namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Warns the user that the password expires soon.
/// </summary>
public class PasswordExpirationAction : UserAction
{
    public override string Type => "passwordExpiration";
}
