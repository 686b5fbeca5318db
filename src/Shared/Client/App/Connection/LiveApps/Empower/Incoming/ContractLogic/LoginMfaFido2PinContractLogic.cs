using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaFido2PinContractLogic : ContractLogicBase<LoginMfaCodeContract>
{
    public LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is LoginMfaFido2Action action)
        {
            action.Pin = Contract.Pin;
            await action.SubmitWithLinksAsync().ConfigureAwait(false);
        }

        return null;
    }
}
