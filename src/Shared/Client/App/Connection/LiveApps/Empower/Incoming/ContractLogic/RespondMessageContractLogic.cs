/*
 * Answers a pending DisplayMessageAction through the UserActionContractLogic base, with no field
 * to fill.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMessageContractLogic : UserActionContractLogic<RespondGenericContract, DisplayMessageAction>
{
    public RespondMessageContractLogic(RespondGenericContract contract) : base(contract)
    {
    }
}
