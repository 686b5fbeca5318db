/*
 * Deactivates the action named by the contract's Id through the action center and answers the UI
 * with null.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class DeactivateActionContractLogic : ContractLogicBase<UserActionContract>
{
    public DeactivateActionContractLogic(UserActionContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // A missing action center gives a completed task, so the request ends quietly.
        await (statusProvider.ActionCenter?.DeactivateActionAsync(Contract.Id) ?? Task.CompletedTask).ConfigureAwait(false);
        return null;
    }
}
