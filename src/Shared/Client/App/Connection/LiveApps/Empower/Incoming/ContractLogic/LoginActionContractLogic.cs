/*
 * Base for the login handlers. It takes the first pending login action, checks that it is a
 * TAction, lets the subclass copy contract fields onto it, and submits it. If no login action is
 * pending, or the first one is of another kind, a warning is logged and nothing is submitted.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Fills the pending login action of its kind from the contract and submits it to the login logic.
/// </summary>
public abstract class LoginActionContractLogic<TContract, TAction> : ContractLogicBase<TContract>
    where TAction : LoginAction
{
    protected LoginActionContractLogic(TContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // The type pattern also fails on null, so an empty pending list takes the warning path
        // too.
        if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is not TAction action)
        {
            Log.Warn($"No {typeof(TAction).Name} is pending.");
            return null;
        }

        Fill(action, statusProvider);
        // Fill runs before submission, so the action carries the UI's data when the login logic
        // sees it.
        await action.SubmitWithLinksAsync().ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Does nothing by default, for login kinds whose contract carries no data.
    /// </summary>
    protected virtual void Fill(TAction action, StatusProvider statusProvider)
    {
    }
}
