using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificateRefreshLogic : LoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>
{
    public LoginCertificateRefreshLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The login logic reads the certificates again and waits for a selection.
    /// </summary>
    protected override void Fill(CertificateLoginAction action, StatusProvider statusProvider)
    {
        action.Refresh = true;
    }
}
