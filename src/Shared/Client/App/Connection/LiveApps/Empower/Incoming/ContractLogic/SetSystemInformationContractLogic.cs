/*
 * Passes the system details a client reports (locale, OS, device id, browser and host) to the
 * status provider in one call, in the order SetSystemInformation takes them. It returns a task
 * already completed with null.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetSystemInformationContractLogic : ContractLogicBase<SetSystemInformationContract>
{
    public SetSystemInformationContractLogic(SetSystemInformationContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // The contract carries no version.
        statusProvider.SetSystemInformation(Contract.Locale, Contract.Os, null, Contract.DeviceId, Contract.Browser, Contract.Host);
        return Task.FromResult<object>(null);
    }
}
