/*
 * Answers a pending FIDO2 prompt through the UserActionContractLogic base, first copying the PIN
 * the UI sent.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaFido2PinContractLogic : UserActionContractLogic<RespondMfaContract, MfaFido2Action>
{
    public RespondMfaFido2PinContractLogic(RespondMfaContract contract) : base(contract)
    {
    }

    protected override void Fill(MfaFido2Action action)
    {
        // The MFA contract's Pin becomes the FIDO2 PIN.
        action.Pin = Contract.Pin;
    }
}
