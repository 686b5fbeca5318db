using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class CancelLoginContractLogic : ContractLogicBase<EmptyContract>
{
    public CancelLoginContractLogic(EmptyContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Ends the processing of the login action; the login logic drops the sign-in under way.
    /// </summary>
    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.ActionCenter?.ResetLoginActionProcessing();
        statusProvider.SendCurrentState();
        return Task.FromResult<object>(null);
    }
}
