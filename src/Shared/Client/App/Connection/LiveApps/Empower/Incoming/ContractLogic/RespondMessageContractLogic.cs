using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMessageContractLogic : ContractLogicBase<RespondGenericContract>
{
    public RespondMessageContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetUserActionFromId(Contract.Id) is DisplayMessageAction action)
        {
            await action.SubmitAsync().ConfigureAwait(false);
        }

        return null;
    }
}
