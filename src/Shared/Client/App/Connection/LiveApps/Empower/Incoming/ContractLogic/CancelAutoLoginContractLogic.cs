/*
 * Cancels automatic login through the action center. The empty contract carries no data, and the
 * UI gets null back.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class CancelAutoLoginContractLogic : ContractLogicBase<EmptyContract>
{
    public CancelAutoLoginContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // With no action center, the fallback completed task makes the request a no-op.
        await (statusProvider.ActionCenter?.CancelAutoLoginAsync() ?? Task.CompletedTask).ConfigureAwait(false);
        return null;
    }
}
