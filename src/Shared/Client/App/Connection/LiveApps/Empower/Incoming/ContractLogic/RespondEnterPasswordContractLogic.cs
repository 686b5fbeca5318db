/*
 * Answers a pending password prompt through the UserActionContractLogic base, copying the password
 * the UI sent onto the action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondEnterPasswordContractLogic : UserActionContractLogic<RespondCredentialsContract, EnterPasswordCredentialsAction>
{
    public RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : base(contract)
    {
    }

    protected override void Fill(EnterPasswordCredentialsAction action)
    {
        // The password goes over as the contract holds it, with no conversion.
        action.Password = Contract.Password;
    }
}
