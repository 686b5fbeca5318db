/*
 * Applies the contract's AutoSaml flag through the status provider synchronously. It returns a
 * task already completed with null, because nothing here needs awaiting.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetAutoSamlContractLogic : ContractLogicBase<SetAutoSamlContract>
{
    public SetAutoSamlContractLogic(SetAutoSamlContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetAutoSaml(Contract.AutoSaml);
        return Task.FromResult<object>(null);
    }
}
