namespace Shared.Vpn;

public static class VpnErrorCodeExtensions
{
    /// <summary>
    /// True when the gateway rejected the client's VPN certificate.
    /// </summary>
    public static bool IsBadClientCertificate(this VpnErrorCode code)
    {
        return code == VpnErrorCode.BadClientCertificate;
    }
}
