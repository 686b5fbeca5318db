using System.IO;

namespace Shared.Ssl.Exceptions;

/// <summary>
/// The peer's TLS certificate was rejected, or no CA certificate is at hand to check it.
/// </summary>
public class CertificateInvalidException : IOException
{
    public CertificateInvalidException(bool circuitBreakerReset = true, bool invalidCa = false, string message = null)
        : base(message ?? "The certificate was not accepted")
    {
        CircuitBreakerReset = circuitBreakerReset;
        InvalidCa = invalidCa;
    }

    /// <summary>
    /// The certificate did not match the CA; the caller may move on to the next CA certificate.
    /// </summary>
    public bool InvalidCa { get; }

    public bool CircuitBreakerReset { get; }
}
