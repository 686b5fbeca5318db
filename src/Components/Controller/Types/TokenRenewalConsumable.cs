using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Asks the user-action layer for an interactive token renewal; OnDone is called when it ends.
/// </summary>
public class TokenRenewalConsumable(System.Action onDone) : IConsumable
{
    public System.Action OnDone { get; } = onDone;
}
