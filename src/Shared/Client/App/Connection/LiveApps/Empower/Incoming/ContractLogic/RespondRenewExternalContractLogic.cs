using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewExternalContractLogic : ContractLogicBase<RespondGenericContract>
{
    public RespondRenewExternalContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetUserActionFromId(Contract.Id) is not TokenRenewalAction action)
        {
            Log.Warn($"No token renewal '{Contract.Id}' is pending.");
            return null;
        }

        await action.SubmitAsync().ConfigureAwait(false);
        return null;
    }
}
