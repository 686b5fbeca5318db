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
    private ProviderHandler? _providerHandler;

    /// <summary>
    /// The message of the day, the password warning and the profile configuration become their
    /// actions; a token renewal is the provider handler's prompt. The other consumables are not
    /// written yet.
    /// </summary>
    public Task ConsumeAsync(IConsumable consumable) => consumable switch
    {
        MotdConsumable motd => actionCenter.RequestNewInputAsync(new MessageOfTheDayAction(motd.ControllerHost, motd.MessageOfTheDay)),
        PasswordWarningConsumable warning => actionCenter.RequestNewInputAsync(new PasswordExpirationAction(warning.Message, warning.Expires)),
        ProfileConfigurationUpdateConsumable update => actionCenter.RequestNewInputAsync(new ProfileConfigurationUpdateAction(update.ApplyProfileConfiguration)),
        TokenRenewalConsumable renewal => _providerHandler!.StartRenewalAsync(renewal.OnDone),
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
    /// An accepted profile configuration is applied; the message of the day and the password
    /// warning wait for the user.
    /// </summary>
    public async Task ProcessAsync()
    {
        foreach (var action in actionCenter.GetPendingConsumerActions().OfType<ProfileConfigurationUpdateAction>()
                     .Where(action => action.State == ActionState.SUBMITTED))
        {
            await actionCenter.RemoveRequestAsync(action).ConfigureAwait(false);
            await action.ApplyProfileConfiguration().ConfigureAwait(false);
        }
    }

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool isLogin)
    {
        return _providerHandler = new ProviderHandler(identityProvider, actionCenter);
    }

    /// <summary>
    /// Reports how a token renewal ended; null means it succeeded.
    /// </summary>
    public Task TokenRenewalResultAsync(ErrorMessage? errorMessage)
    {
        return _providerHandler?.RenewalResultAsync(errorMessage) ?? Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
