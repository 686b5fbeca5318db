using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificateRefreshLogic : ContractLogicBase<LoginCertificateContract>
{
    public LoginCertificateRefreshLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The login logic reads the certificates again and waits for a selection.
    /// </summary>
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is not CertificateLoginAction action)
        {
            Log.Warn("No certificate login is pending.");
            return null;
        }

        action.Refresh = true;
        await action.SubmitWithLinksAsync().ConfigureAwait(false);
        return null;
    }
}
