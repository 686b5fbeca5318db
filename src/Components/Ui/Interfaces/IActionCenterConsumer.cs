using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// What the UI side reads from and subscribes to.
/// </summary>
public interface IActionCenterConsumer
{
    event Func<Task>? OnPendingConsumerActionsUpdatedAsync;
    event WeblinkActivatedDelegate? OnSendWeblink;
    event SamlLinkDelegate? OnSendSamlLink;
    event SendCurrentStateDelegate? OnSendCurrentState;

    AppShortcutStore AppShortcutStore { get; }

    List<IAction> GetPendingConsumerActions();

    IUserAction? GetUserActionFromId(string id);
}
