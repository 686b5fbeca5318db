/*
 * Submits a pending FIDO2 login unchanged. The empty contract has nothing to fill, so the base's
 * no-op Fill applies.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaFido2ContractLogic : LoginActionContractLogic<EmptyContract, LoginMfaFido2Action>
{
    public LoginMfaFido2ContractLogic(EmptyContract contract) : base(contract)
    {
    }
}
