using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondEnterPasswordExternalContractLogic : ContractLogicBase<RespondGenericContract>
{
    public RespondEnterPasswordExternalContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetUserActionFromId(Contract.Id) is EnterPasswordExternalAction action)
        {
            await action.SubmitAsync().ConfigureAwait(false);
        }

        return null;
    }
}
