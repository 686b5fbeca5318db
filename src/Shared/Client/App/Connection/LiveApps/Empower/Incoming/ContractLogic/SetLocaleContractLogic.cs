/*
 * Passes the contract's locale string to the status provider synchronously. It returns a task
 * already completed with null, because nothing here needs awaiting.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetLocaleContractLogic : ContractLogicBase<SetLocaleContract>
{
    public SetLocaleContractLogic(SetLocaleContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetLocale(Contract.Locale);
        return Task.FromResult<object>(null);
    }
}
