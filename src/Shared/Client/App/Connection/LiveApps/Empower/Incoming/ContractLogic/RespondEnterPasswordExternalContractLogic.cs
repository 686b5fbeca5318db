/*
 * Answers a pending external password prompt through the UserActionContractLogic base, with no
 * data taken from the contract.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondEnterPasswordExternalContractLogic : UserActionContractLogic<RespondGenericContract, EnterPasswordExternalAction>
{
    public RespondEnterPasswordExternalContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    protected override void Fill(EnterPasswordExternalAction action)
    {
        // Clears any SAML response on the action.
        action.SamlResponse = null;
    }
}
