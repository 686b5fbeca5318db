namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Warns the user that the password expires soon.
/// </summary>
public class PasswordExpirationAction : UserAction
{
    public PasswordExpirationAction(string message, DateTime expires)
        : base("password-expiration", message, null, null, true)
    {
        Expires = expires;
    }

    public DateTime Expires { get; }

    public override string Type => "passwordExpiration";
}
