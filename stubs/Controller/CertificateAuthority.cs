using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Shared.Utility.Json;

namespace Stubs.Controller;

/// <summary>
/// The controller's CA, made at start: it issues the HTTPS server certificate and the clients'
/// VPN certificates, and its key signs the RS256 JWTs.
/// </summary>
public sealed class CertificateAuthority : IDisposable
{
    private static readonly string _jwtHeader = Base64Url.EncodeToString("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"u8);

    private readonly RSA _key = RSA.Create(2048);
    private readonly X509Certificate2 _ca;

    public CertificateAuthority()
    {
        var request = new CertificateRequest("CN=Controller stand-in CA", _key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        _ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        CaPem = _ca.ExportCertificatePem();
        CaFingerprint = Convert.ToHexStringLower(SHA256.HashData(_ca.RawData));
    }

    public string CaPem { get; }

    /// <summary>
    /// The lowercase hex SHA-256 of the CA certificate's DER.
    /// </summary>
    public string CaFingerprint { get; }

    public X509Certificate2 CreateServerCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = Issue(request, TimeSpan.FromDays(365));
        using var withKey = certificate.CopyWithPrivateKey(key);
        // Loaded back from PKCS#12 so that the key outlives this method for TLS.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>
    /// A client certificate for the PEM public key (SubjectPublicKeyInfo or PKCS#1), as PEM.
    /// </summary>
    public string SignClientCertificate(string publicKeyPem, string distinguishedName, TimeSpan lifetime)
    {
        using var key = RSA.Create();
        key.ImportFromPem(publicKeyPem);
        var request = new CertificateRequest(new X500DistinguishedName(distinguishedName), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
        using var certificate = Issue(request, lifetime);
        return certificate.ExportCertificatePem();
    }

    private X509Certificate2 Issue(CertificateRequest request, TimeSpan lifetime)
    {
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7f;
        var notAfter = DateTimeOffset.UtcNow + lifetime;
        return request.Create(_ca, DateTimeOffset.UtcNow.AddMinutes(-5), notAfter < _ca.NotAfter ? notAfter : _ca.NotAfter, serial);
    }

    public bool Issued(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(_ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate);
    }

        public string SignJwt(object payload)
    {
        var signed = _jwtHeader + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.ToJson()));
        var signature = _key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signed + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>
    /// The payload of a JWT this CA signed; null when the token is malformed or not signed by it.
    /// </summary>
    public T VerifyJwt<T>(string jwt) where T : class
    {
        var parts = jwt?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }

        try
        {
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if (!_key.VerifyData(signed, Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return null;
            }

            return Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])).ToObject<T>();
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _ca.Dispose();
        _key.Dispose();
    }
}
