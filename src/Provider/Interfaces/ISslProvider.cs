using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface ISslProvider
{
    RsaKeyPair GenerateKeyPair();

    /// <summary>
    /// Joins the controller-signed certificate with the key pair's private key.
    /// </summary>
    string CreateCertificate(RsaKeyPair keyPair, string signedCertificate);
}
