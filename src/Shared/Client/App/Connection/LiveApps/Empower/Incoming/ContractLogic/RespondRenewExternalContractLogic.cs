/*
 * Maps a generic respond contract, which carries only an id, to a TokenRenewalAction through the
 * user-action base, without overriding Fill.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewExternalContractLogic : UserActionContractLogic<RespondGenericContract, TokenRenewalAction>
{
    public RespondRenewExternalContractLogic(RespondGenericContract contract) : base(contract)
    {
    }
}
