using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in through an external identity provider. Without a token the controller answers with the
/// provider's sign-in link; the browser's sign-in ends at a callback URL with the token, which is
/// sent once.
/// </summary>
public class SamlProvider(string name) : IdentityProvider(name)
{
    public string SamlResponse { get; set; }

    public bool SwitchUser { get; set; }

    public override bool RequireUiAction => true;

    public override void DiscardToken() => SamlResponse = null;

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) => new()
    {
        ProviderName = Name,
        SamlResponse = SamlResponse,
        SwitchUser = SwitchUser,
    };
}
