using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the signed-in user to sign in again, in the way of the identity provider's kind, so that
/// the claims token is renewed.
/// </summary>
public class TokenRenewalAction : UserAction
{
    public TokenRenewalAction(IdentityProvider identityProvider)
        : base("token-renewal", DisplayMessages.TokenRenewal, null, null, false)
    {
        Type = identityProvider switch
        {
            SamlProvider => "renewExternal",
            CertificateProvider => "renewCertificate",
            _ => "renewCredentials",
        };
    }

    public override string Type { get; }

    public string? Password { get; set; }

    public string? Pin { get; set; }

    /// <summary>
    /// The token of the external sign-in's callback, until the provider handler takes it.
    /// </summary>
    public string? SamlResponse { get; set; }
}
