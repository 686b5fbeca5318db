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
public class UserActionLifeCycleLogic : IRemedyConsumer, IAsyncDisposable
{
    public Task ConsumeAsync(IConsumable consumable)
    {
        throw new NotImplementedException();
    }

    public Task ConsumeAsync(IEnumerable<IConsumable> consumables)
    {
        throw new NotImplementedException();
    }

    public Task ConsumeAsync(Remedy remedy, ConsumableProperties consumableProperties)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Removes every pending request of the given action type.
    /// </summary>
    public Task RemoveRequestsAsync(Type actionType)
    {
        throw new NotImplementedException();
    }

    public Task ProcessAsync()
    {
        throw new NotImplementedException();
    }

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

    public ValueTask DisposeAsync()
    {
        throw new NotImplementedException();
    }
}
