/*
 * Handles a back request. When the pending consumer actions hold a sign-in action of the MFA kind,
 * it submits that action with true; otherwise it deactivates the action named by the contract's
 * id. Either way the result is null.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondUserActionBackLogic : ContractLogicBase<RespondGenericContract>
{
    public RespondUserActionBackLogic(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Back from the second factor of a sign-in returns to its password; any other prompt is
    /// deactivated.
    /// </summary>
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // The type pattern matches only a LoginMfaAction, so any other first sign-in action, or
        // none at all, takes the else branch.
        if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is LoginMfaAction action)
        {
            await action.SubmitWithLinksAsync(true).ConfigureAwait(false);
        }
        else
        {
            await (statusProvider.ActionCenter?.DeactivateActionAsync(Contract.Id) ?? Task.CompletedTask).ConfigureAwait(false);
        }

        return null;
    }
}
