/*
 * Fills a credentials login from the configurator's stored credentials, turns on remember-me, and
 * submits it.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CredentialsLoginAction : AuthenticationLoginAction
{
    public string? Username { get; set; }
    
    public SecureBytes? Password { get; set; }

    public override async Task ServiceResponseAsync(IConfiguratorManager configurationManager)
    {
        Credentials? credentials = configurationManager.GetCredentials();
        Username = credentials?.Username;
        // Stores a Clone of the stored password; missing credentials leave Username and Password
        // null, and the submit still runs.
        Password = credentials?.SecurePassword?.Clone();
        RememberMe = true;
        UseStoredCredentials = false;
        
        await SubmitAsync();
    }
}
