using System;
using System.Threading.Tasks;
using System.Text;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCredentialsContractLogic : ContractLogicBase<LoginCredentialsContract>
{
    private readonly string _cryptoKey;

    public LoginCredentialsContractLogic(LoginCredentialsContract contract, string cryptoKey) : base(contract)
    {
        _cryptoKey = cryptoKey;
    }

    /// <summary>
    /// Fills the pending credentials login action and submits it; the login logic signs in.
    /// </summary>
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is not CredentialsLoginAction action)
        {
            Log.Warn("No credentials login is pending.");
            return null;
        }

        action.Username = Contract.Username;
        action.Password = Contract.Password == null ? null : new SecureBytes(Encoding.UTF8.GetBytes(Contract.Password));
        action.RememberMe = Contract.RememberMe;
        action.UseStoredCredentials = Contract.UseStoredCredentials;
        await action.SubmitWithLinksAsync().ConfigureAwait(false);
        return null;
    }
}
