/*
 * Activates the action named by the contract's Id through the action center and answers the UI
 * with null.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class ActivateActionContractLogic : ContractLogicBase<UserActionContract>
{
    public ActivateActionContractLogic(UserActionContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // With no action center, the null-coalescing falls back to a completed task, so the
        // request succeeds without effect.
        await (statusProvider.ActionCenter?.ActivateActionAsync(Contract.Id) ?? Task.CompletedTask).ConfigureAwait(false);
        return null;
    }
}
