using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Asks the UI to show a password-expiry warning (a PasswordExpirationAction).
/// </summary>
public class PasswordWarningConsumable(string message, DateTime expires) : IConsumable
{
    public string Message { get; } = message;
    public DateTime Expires { get; } = expires;
}
