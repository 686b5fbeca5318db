/*
 * Answers a pending MFA code prompt through the UserActionContractLogic base.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaContractLogic : UserActionContractLogic<RespondMfaContract, MfaCodeAction>
{
    public RespondMfaContractLogic(RespondMfaContract contract) : base(contract)
    {
    }

    protected override void Fill(MfaCodeAction action)
    {
        // The contract's Pin carries the one-time code.
        action.Otp = Contract.Pin;
    }
}
