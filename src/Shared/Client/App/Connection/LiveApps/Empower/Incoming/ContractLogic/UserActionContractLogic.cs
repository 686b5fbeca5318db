using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Fills the prompt of the contract's id, when it is of its kind, from the contract and submits it.
/// </summary>
public abstract class UserActionContractLogic<TContract, TAction> : ContractLogicBase<TContract>
    where TContract : RespondGenericContract
    where TAction : UserAction
{
    protected UserActionContractLogic(TContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetUserActionFromId(Contract.Id) is not TAction action)
        {
            Log.Warn($"No {typeof(TAction).Name} '{Contract.Id}' is pending.");
            return null;
        }

        Fill(action);
        await action.SubmitAsync().ConfigureAwait(false);
        return null;
    }

    protected virtual void Fill(TAction action)
    {
    }
}
