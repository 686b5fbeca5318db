/*
 * Maps a generic respond contract, which carries only an id, to a TokenRenewalAction through the
 * user-action base, with no Fill override.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCertificateContractLogic : UserActionContractLogic<RespondGenericContract, TokenRenewalAction>
{
    public RespondRenewCertificateContractLogic(RespondGenericContract contract) : base(contract)
    {
    }
}
