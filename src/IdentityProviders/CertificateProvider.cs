using System.Security;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with a certificate from the device's store (not the certificate store
/// Shared.Client.Logic.Provider.CertificateProvider): its key signs the challenge of the
/// controller's provider description (ControllerCoreApi.GetClaimsToken fetches it), which is used
/// once.
/// </summary>
public class CertificateProvider(string name) : IdentityProvider(name)
{
    public SecureCertificate SecureCertificate { get; set; }

    public string Challenge { get; set; }

    /// <summary>
    /// The PIN of this sign-in; the certificate's cached PIN when null.
    /// </summary>
    public SecureString Pin { get; set; }

    public override bool RequireUiAction => true;

    public override void DiscardToken()
    {
        Challenge = null;
        Pin = null;
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) => new()
    {
        ProviderName = Name,
        SignedData = SecureCertificate.Sign(Challenge, Pin ?? SecureCertificate.Pin),
    };
}
