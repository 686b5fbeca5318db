/*
 * Switches the status provider to the profile string the contract names, synchronously. It returns
 * a task already completed with null, because nothing here needs awaiting.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetProfileContractLogic : ContractLogicBase<SetProfileContract>
{
    public SetProfileContractLogic(SetProfileContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SwitchProfile(Contract.Profile);
        return Task.FromResult<object>(null);
    }
}
