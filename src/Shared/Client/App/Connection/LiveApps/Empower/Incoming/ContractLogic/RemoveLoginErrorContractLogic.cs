/*
 * Clears the error message on the first pending login action, if there is one, and then pushes the
 * current state to the UI.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RemoveLoginErrorContractLogic : ContractLogicBase<RespondGenericContract>
{
    public RemoveLoginErrorContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.RemoveErrorMessage();
        // State is sent even when no login action was pending, so the UI gets a fresh view either
        // way.
        statusProvider.SendCurrentState();
        return Task.FromResult<object>(null);
    }
}
