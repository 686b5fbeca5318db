using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with a user name and password. The password is kept after an authentication only
/// with remember me, so that the claims token can be renewed without the user.
/// </summary>
public class CredentialProvider(string name) : IdentityProvider(name), IRememberMe
{
    public Credentials Credentials { get; set; }

    public bool RememberMe { get; set; }

    public override bool RequireUiAction => Credentials?.Password == null;

    public override void DiscardToken()
    {
        if (!RememberMe && Credentials != null)
        {
            Credentials = new Credentials { Username = Credentials.Username };
        }
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) => new()
    {
        ProviderName = Name,
        Username = Credentials?.Username,
        Password = Credentials?.Password,
    };
}
