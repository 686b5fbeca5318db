using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaFido2ContractLogic : ContractLogicBase<EmptyContract>
{
    public LoginMfaFido2ContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is LoginMfaFido2Action action)
        {
            await action.SubmitWithLinksAsync().ConfigureAwait(false);
        }

        return null;
    }
}
