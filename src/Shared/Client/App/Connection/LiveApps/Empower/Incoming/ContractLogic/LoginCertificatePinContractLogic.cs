using System;
using System.Net;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificatePinContractLogic : ContractLogicBase<LoginCertificateContract>
{
    public LoginCertificatePinContractLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Answers the PIN prompt of the certificate login action, or withdraws it.
    /// </summary>
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is not CertificateLoginAction action)
        {
            Log.Warn("No certificate login is pending.");
            return null;
        }

        if (Contract.CancelPin)
        {
            action.SetCancelPin();
        }
        else
        {
            action.Pin = new NetworkCredential(string.Empty, Contract.Pin).SecurePassword;
            action.ShowPinUi = false;
            action.UsePinCaching = statusProvider.AppSettings.PinCaching;
        }

        await action.SubmitWithLinksAsync().ConfigureAwait(false);
        return null;
    }
}
