/*
 * Submits a pending push MFA login unchanged, since the empty contract carries nothing to fill.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaPushContractLogic : LoginActionContractLogic<EmptyContract, LoginMfaPushAction>
{
    public LoginMfaPushContractLogic(EmptyContract contract) : base(contract)
    {
    }
}
