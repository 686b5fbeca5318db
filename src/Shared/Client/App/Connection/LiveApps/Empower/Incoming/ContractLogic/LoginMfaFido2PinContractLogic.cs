/*
 * Fills a pending FIDO2 login with the PIN the UI sent, reusing the MFA code contract, before the
 * base submits it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaFido2PinContractLogic : LoginActionContractLogic<LoginMfaCodeContract, LoginMfaFido2Action>
{
    public LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : base(contract)
    {
    }

    protected override void Fill(LoginMfaFido2Action action, StatusProvider statusProvider)
    {
        // The contract's Pin is copied as is.
        action.Pin = Contract.Pin;
    }
}
