using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns consumables (events from the controller, the gateways and the session) into prompts in
/// the action center and follows them until they are answered or removed.
/// </summary>
public class UserActionLifeCycleLogic(ActionCenter actionCenter) : IRemedyConsumer, IAsyncDisposable
{
    /// <summary>
    /// The message of the day, the password warning and an unsupported shortcut become their
    /// actions; the other consumables are not written yet.
    /// </summary>
    public Task ConsumeAsync(IConsumable consumable) => consumable switch
    {
        MotdConsumable motd => actionCenter.RequestNewInputAsync(new MessageOfTheDayAction(motd.ControllerHost, motd.MessageOfTheDay)),
        PasswordWarningConsumable warning => actionCenter.RequestNewInputAsync(new PasswordExpirationAction(warning.Message, warning.Expires)),
        UnsupportedShortcutConsumable unsupported => actionCenter.RequestNewInputAsync(new UnsupportedShortcutAction(unsupported.Source)),
        _ => throw new NotImplementedException(),
    };

    public async Task ConsumeAsync(IEnumerable<IConsumable> consumables)
    {
        foreach (var consumable in consumables)
        {
            await ConsumeAsync(consumable).ConfigureAwait(false);
        }
    }

    public Task ConsumeAsync(Remedy remedy, ConsumableProperties consumableProperties)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Removes every pending request of the given action type.
    /// </summary>
    public async Task RemoveRequestsAsync(Type actionType)
    {
        foreach (var action in actionCenter.GetPendingConsumerActions().Where(actionType.IsInstanceOfType))
        {
            await actionCenter.RemoveRequestAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Nothing to follow yet: the message of the day and the password warning wait for the user.
    /// </summary>
    public Task ProcessAsync() => Task.CompletedTask;

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool isLogin)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Reports how a token renewal ended; null means it succeeded.
    /// </summary>
    public Task TokenRenewalResultAsync(ErrorMessage? errorMessage)
    {
        throw new NotImplementedException();
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
