/*
 * Answers a pending reason prompt through the UserActionContractLogic base, copying the reason
 * text from the UI.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondReasonContractLogic : UserActionContractLogic<RespondReasonContract, ReasonAction>
{
    public RespondReasonContractLogic(RespondReasonContract contract) : base(contract)
    {
    }

    protected override void Fill(ReasonAction action)
    {
        // The reason is copied as the contract holds it.
        action.Reason = Contract.Reason;
    }
}
