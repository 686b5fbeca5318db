using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificateContractLogic : ContractLogicBase<LoginCertificateContract>
{
    public LoginCertificateContractLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Selects the certificate of the thumbprint and submits; the login logic asks for its PIN
    /// when it needs one.
    /// </summary>
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is not CertificateLoginAction action)
        {
            Log.Warn("No certificate login is pending.");
            return null;
        }

        action.SetCertificateThumbprint(Contract.Thumbprint);
        await action.SubmitWithLinksAsync().ConfigureAwait(false);
        return null;
    }
}
