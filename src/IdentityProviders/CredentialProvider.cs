using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with a user name and password.
/// </summary>
public class CredentialProvider(string name) : IdentityProvider(name), IRememberMe
{
    public Credentials Credentials { get; set; }

    public bool RememberMe { get; set; }
}
