using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// A way to sign in (credentials, external, certificate). It builds the authentication body and
/// holds a one-shot token until DiscardToken. This base class alone is a provider known only by
/// name, as a profile URL gives it, until the controller tells its kind.
/// </summary>
public class IdentityProvider(string name)
{
    public string Name { get; } = name;

    /// <summary>
    /// True when renewing the claims token needs the user.
    /// </summary>
    public virtual bool RequireUiAction => throw new NotImplementedException();

    public virtual void DiscardToken() => throw new NotImplementedException();

    public virtual LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) => throw new NotImplementedException();

    /// <summary>
    /// A provider of the controller's type for it, without credentials yet.
    /// </summary>
    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject providerNameObject) =>
        providerNameObject.Type switch
        {
            "Credentials" => new CredentialProvider(providerNameObject.Name),
            "Saml" => new SamlProvider(providerNameObject.Name),
            "Certificate" => new CertificateProvider(providerNameObject.Name),
            _ => throw new ProviderNotSupportedException($"Identity provider '{providerNameObject.Name}' of type '{providerNameObject.Type}' is not supported"),
        };

    public override string ToString() => Name;
}
