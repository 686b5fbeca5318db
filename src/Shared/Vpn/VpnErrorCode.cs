namespace Shared.Vpn;

/// <summary>
/// The values are the driver's JSON-RPC error codes.
/// </summary>
public enum VpnErrorCode
{
    None = 0,
    /// <summary>
    /// The gateway could not be reached or the connection broke before the tunnel opened.
    /// </summary>
    ConnectionFailed = 1,
    BadClientCertificate = 2,
    BadServerCertificate = 3,
    BadCACertificate = 4,
    ServerNameError = 5,
    CrlMissing = 6,
    CrlCertRevoked = 7
}
