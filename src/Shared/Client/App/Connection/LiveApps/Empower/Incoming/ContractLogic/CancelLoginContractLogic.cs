using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class CancelLoginContractLogic : ContractLogicBase<EmptyContract>
{
    public CancelLoginContractLogic(EmptyContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Ends the processing of the login action; the login logic drops the sign-in under way. A
    /// second factor that is not under way is abandoned for the password.
    /// </summary>
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is LoginMfaAction { Processing: false } secondFactor)
        {
            await secondFactor.SubmitWithLinksAsync(true).ConfigureAwait(false);
        }

        statusProvider.ActionCenter?.ResetLoginActionProcessing();
        statusProvider.SendCurrentState();
        return null;
    }
}
