/*
 * Fills a pending MFA code login with the code the UI sent, and the base then submits it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaCodeContractLogic : LoginActionContractLogic<LoginMfaCodeContract, LoginMfaCodeAction>
{
    public LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : base(contract)
    {
    }

    protected override void Fill(LoginMfaCodeAction action, StatusProvider statusProvider)
    {
        // The contract's Pin field carries the one-time code.
        action.Otp = Contract.Pin;
    }
}
