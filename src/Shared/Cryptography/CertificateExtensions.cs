using System;
using System.Security.Cryptography;

namespace Shared.Cryptography;

public static class CertificateExtensions
{
    /// <summary>
    /// The lowercase hex SHA-256 of the DER bytes of the first certificate in the PEM text.
    /// Text without a PEM block throws ArgumentException.
    /// </summary>
    public static string GetSha256ThumbprintLower(this string pemCertificate)
    {
        PemFields fields = PemEncoding.Find(pemCertificate);
        byte[] der = Convert.FromBase64String(pemCertificate[fields.Base64Data]);
        return Convert.ToHexStringLower(SHA256.HashData(der));
    }
}
