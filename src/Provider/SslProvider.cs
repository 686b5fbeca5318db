using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider;

public class SslProvider : ISslProvider
{
    public RsaKeyPair GenerateKeyPair()
    {
        using var key = RSA.Create(2048);
        return new RsaKeyPair(key.ExportSubjectPublicKeyInfoPem(), key.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>
    /// The certificate's PEM followed by the private key's PEM (PKCS#8). Throws
    /// CryptographicException when the certificate is not for this key pair.
    /// </summary>
    public string CreateCertificate(RsaKeyPair keyPair, string signedCertificate)
    {
        using var certificate = X509Certificate2.CreateFromPem(signedCertificate, keyPair.PrivateKey);
        return certificate.ExportCertificatePem() + "\n" + keyPair.PrivateKey;
    }
}
