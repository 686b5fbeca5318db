using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificateContractLogic : LoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>
{
    public LoginCertificateContractLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The login logic asks for the certificate's PIN when it needs one.
    /// </summary>
    protected override void Fill(CertificateLoginAction action, StatusProvider statusProvider)
    {
        action.SetCertificateThumbprint(Contract.Thumbprint);
    }
}
