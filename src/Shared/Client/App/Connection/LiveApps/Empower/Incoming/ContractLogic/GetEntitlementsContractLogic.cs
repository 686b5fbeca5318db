/*
 * Answers the UI's entitlements query with the session details handler's contracts. The lookup is
 * synchronous, so the result is wrapped in a task that has already completed.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class GetEntitlementsContractLogic : ContractLogicBase<EmptyContract>
{
    public GetEntitlementsContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        return Task.FromResult(statusProvider.SessionDetailsHandler.GetEntitlementsContracts());
    }
}
