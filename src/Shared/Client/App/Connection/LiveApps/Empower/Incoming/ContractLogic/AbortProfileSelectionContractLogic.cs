/*
 * Passes the UI's abort of profile selection straight to the status provider. The empty contract
 * carries no data, and the null result means the request answers with nothing.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class AbortProfileSelectionContractLogic : ContractLogicBase<EmptyContract>
{
    public AbortProfileSelectionContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.AbortProfileSelection();
        return Task.FromResult<object>(null);
    }
}
