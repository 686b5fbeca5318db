/*
 * Tells the action center that the app named by the contract's Id was triggered, and answers the
 * UI with null.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class AppTriggeredContractLogic : ContractLogicBase<AppTriggeredContract>
{
    public AppTriggeredContractLogic(AppTriggeredContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // The call is synchronous. Without an action center it is skipped, and null is still
        // returned.
        statusProvider.ActionCenter?.AppTriggered(Contract.Id);
        return Task.FromResult<object>(null);
    }
}
