/*
 * Starts an external login from the UI. It copies the switch-user choice and the requesting UI
 * instance onto the pending action and marks it as in progress before the base submits it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginSamlContractLogic : LoginActionContractLogic<LoginSamlContract, ExternalLoginAction>
{
    public LoginSamlContractLogic(LoginSamlContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The login logic sends the provider's sign-in link to this UI instance.
    /// </summary>
    protected override void Fill(ExternalLoginAction action, StatusProvider statusProvider)
    {
        action.SwitchUser = Contract.SwitchUser;
        action.LiveAppInstance = Contract.LiveAppInstance;
        // Set on every request, whatever SwitchUser holds.
        action.LoginInProgress = true;
    }
}
