/*
 * Answers a pending push MFA prompt through the UserActionContractLogic base, with nothing filled
 * from the contract.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaPushContractLogic : UserActionContractLogic<UserActionContract, MfaPushAction>
{
    public RespondMfaPushContractLogic(UserActionContract contract) : base(contract)
    {
    }
}
