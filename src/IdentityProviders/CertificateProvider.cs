using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with a certificate from the device's store (not the certificate store
/// Shared.Client.Logic.Provider.CertificateProvider).
/// </summary>
public class CertificateProvider(string name) : IdentityProvider(name)
{
    public SecureCertificate SecureCertificate { get; set; }
}
