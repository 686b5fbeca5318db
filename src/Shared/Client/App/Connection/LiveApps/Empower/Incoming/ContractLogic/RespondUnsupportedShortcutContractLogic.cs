/*
 * Handles the answer to an unsupported-shortcut prompt by deactivating the action whose id the
 * contract carries; the result is always null.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondUnsupportedShortcutContractLogic : ContractLogicBase<RespondGenericContract>
{
    public RespondUnsupportedShortcutContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The prompt goes once deactivated.
    /// </summary>
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // With no action center, the null-coalescing falls back to a completed task, so nothing is
        // deactivated and nothing throws.
        await (statusProvider.ActionCenter?.DeactivateActionAsync(Contract.Id) ?? Task.CompletedTask).ConfigureAwait(false);
        return null;
    }
}
