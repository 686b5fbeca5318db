/*
 * Answers a pending certificate PIN prompt through the UserActionContractLogic base, copying the
 * PIN from the UI first.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondEnterPasswordCertificatePinContractLogic : UserActionContractLogic<RespondCertificatePinContract, EnterPasswordCertificatePinAction>
{
    public RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract) : base(contract)
    {
    }

    protected override void Fill(EnterPasswordCertificatePinAction action)
    {
        // The PIN is passed on exactly as the contract holds it.
        action.Pin = Contract.Pin;
    }
}
