/*
 * Applies the contract's AutoStart flag through the status provider synchronously. It returns a
 * task already completed with null, because nothing here needs awaiting.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetAutoStartContractLogic : ContractLogicBase<SetAutoStartContract>
{
    public SetAutoStartContractLogic(SetAutoStartContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetAutoStart(Contract.AutoStart);
        return Task.FromResult<object>(null);
    }
}
