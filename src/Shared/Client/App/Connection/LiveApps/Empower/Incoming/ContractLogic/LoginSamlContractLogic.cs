using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginSamlContractLogic : ContractLogicBase<LoginSamlContract>
{
    public LoginSamlContractLogic(LoginSamlContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Submits the pending external login action; the login logic sends the provider's sign-in
    /// link to this UI instance.
    /// </summary>
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is not ExternalLoginAction action)
        {
            Log.Warn("No external login is pending.");
            return null;
        }

        action.SwitchUser = Contract.SwitchUser;
        action.LiveAppInstance = Contract.LiveAppInstance;
        action.LoginInProgress = true;
        await action.SubmitWithLinksAsync().ConfigureAwait(false);
        return null;
    }
}
