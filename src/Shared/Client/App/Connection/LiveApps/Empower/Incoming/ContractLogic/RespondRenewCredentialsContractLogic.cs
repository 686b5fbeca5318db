using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCredentialsContractLogic : ContractLogicBase<RespondCredentialsContract>
{
    public RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Submitting the renewal prompt renews the claims token with the password.
    /// </summary>
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetUserActionFromId(Contract.Id) is not TokenRenewalAction action)
        {
            Log.Warn($"No token renewal '{Contract.Id}' is pending.");
            return null;
        }

        action.Password = Contract.Password;
        await action.SubmitAsync().ConfigureAwait(false);
        return null;
    }
}
