using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaCodeContractLogic : ContractLogicBase<LoginMfaCodeContract>
{
    public LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is LoginMfaCodeAction action)
        {
            action.Otp = Contract.Pin;
            await action.SubmitWithLinksAsync().ConfigureAwait(false);
        }

        return null;
    }
}
