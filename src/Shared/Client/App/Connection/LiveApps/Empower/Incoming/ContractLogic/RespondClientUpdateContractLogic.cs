using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondClientUpdateContractLogic : ContractLogicBase<EmptyContract>
{
    public RespondClientUpdateContractLogic(EmptyContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Downloads the offered update and hands it to the installer; the progress and any error
    /// show in the update data of the current state.
    /// </summary>
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        await statusProvider.StartUpdatingAsync().ConfigureAwait(false);
        return null;
    }
}
