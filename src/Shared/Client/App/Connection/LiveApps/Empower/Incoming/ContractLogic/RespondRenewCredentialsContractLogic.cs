using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCredentialsContractLogic : UserActionContractLogic<RespondCredentialsContract, TokenRenewalAction>
{
    public RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Submitting the renewal prompt renews the claims token with the password.
    /// </summary>
    protected override void Fill(TokenRenewalAction action)
    {
        action.Password = Contract.Password;
    }
}
