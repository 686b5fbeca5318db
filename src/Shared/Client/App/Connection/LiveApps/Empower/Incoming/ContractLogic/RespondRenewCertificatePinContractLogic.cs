/*
 * Maps a respond contract that carries a certificate PIN to a TokenRenewalAction through the
 * user-action base. Its Fill override copies the contract's PIN onto that action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCertificatePinContractLogic : UserActionContractLogic<RespondCertificatePinContract, TokenRenewalAction>
{
    public RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : base(contract)
    {
    }

    protected override void Fill(TokenRenewalAction action)
    {
        action.Pin = Contract.Pin;
    }
}
