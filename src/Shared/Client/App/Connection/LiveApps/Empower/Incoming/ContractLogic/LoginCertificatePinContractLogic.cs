/*
 * Fills a pending certificate login from the UI. It either marks the PIN prompt as cancelled, or
 * hands over the PIN with the built-in prompt turned off.
 */
using System.Net;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificatePinContractLogic : LoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>
{
    public LoginCertificatePinContractLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    protected override void Fill(CertificateLoginAction action, StatusProvider statusProvider)
    {
        if (Contract.CancelPin)
        {
            action.SetCancelPin();
            // Returning early leaves Pin and the other fields untouched. The base still submits
            // the cancelled action.
            return;
        }

        // NetworkCredential turns the plain PIN string into a SecureString. The empty user name is
        // not used.
        action.Pin = new NetworkCredential(string.Empty, Contract.Pin).SecurePassword;
        action.ShowPinUi = false;
        // PIN caching follows the app setting, not the contract.
        action.UsePinCaching = statusProvider.AppSettings.PinCaching;
    }
}
