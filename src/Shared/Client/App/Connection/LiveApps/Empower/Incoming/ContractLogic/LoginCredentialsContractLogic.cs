/*
 * Copies the user name, password, remember-me choice and stored-credentials choice from the UI
 * onto a pending credentials login.
 */
using System.Text;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCredentialsContractLogic : LoginActionContractLogic<LoginCredentialsContract, CredentialsLoginAction>
{
    public LoginCredentialsContractLogic(LoginCredentialsContract contract, string cryptoKey) : base(contract)
    {
    }

    protected override void Fill(CredentialsLoginAction action, StatusProvider statusProvider)
    {
        action.Username = Contract.Username;
        // A null password stays null. Otherwise its UTF-8 bytes go into SecureBytes, so "pé"
        // becomes three bytes: one for p and two for é.
        action.Password = Contract.Password == null ? null : new SecureBytes(Encoding.UTF8.GetBytes(Contract.Password));
        action.RememberMe = Contract.RememberMe;
        action.UseStoredCredentials = Contract.UseStoredCredentials;
    }
}
