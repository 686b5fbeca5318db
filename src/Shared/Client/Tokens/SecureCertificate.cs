using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// A certificate in the device's store, with its cached PIN. Its PEM holds the certificate and
/// its private key; an encrypted key is protected by the PIN.
/// </summary>
public class SecureCertificate
{
    private readonly string _pem;

    public SecureCertificate(string pem)
    {
        _pem = pem;
        using var certificate = X509Certificate2.CreateFromPem(pem);
        Id = certificate.Thumbprint;
        Name = certificate.Subject;
        RequiresPin = pem.Contains("-----BEGIN ENCRYPTED PRIVATE KEY-----");
    }

    /// <summary>
    /// The thumbprint.
    /// </summary>
    public string Id { get; }

    public string Name { get; }

    public bool RequiresPin { get; }

    /// <summary>
    /// Kept for the session with pin caching on.
    /// </summary>
    public SecureString Pin { get; set; }

    /// <summary>
    /// Throws CryptographicException when the PIN does not open the key.
    /// </summary>
    public SignedData Sign(string data, SecureString pin)
    {
        X509Certificate2 certificate;
        try
        {
            certificate = RequiresPin
                ? X509Certificate2.CreateFromEncryptedPem(_pem, _pem, new NetworkCredential(string.Empty, pin).Password)
                : X509Certificate2.CreateFromPem(_pem, _pem);
        }
        catch (CryptographicException e) when (RequiresPin)
        {
            throw new CryptographicException("The PIN of the certificate is not correct.", e);
        }

        using (certificate)
        using (RSA key = certificate.GetRSAPrivateKey())
        {
            return new SignedData
            {
                Certificate = certificate.ExportCertificatePem(),
                Data = data,
                Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
            };
        }
    }

    public void RemoveCertificatePin() => Pin = null;
}
