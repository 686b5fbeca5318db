/*
 * Answers a pending FIDO2 prompt through the UserActionContractLogic base, with no data to fill.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaFido2ContractLogic : UserActionContractLogic<RespondGenericContract, MfaFido2Action>
{
    public RespondMfaFido2ContractLogic(RespondGenericContract contract) : base(contract)
    {
    }
}
