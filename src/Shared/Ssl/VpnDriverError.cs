using Shared.Vpn;

namespace Shared.Ssl;

/// <summary>
/// Why the shim could not open a tunnel.
/// </summary>
public struct VpnDriverError
{
    public VpnErrorCode VpnErrorCode;
    public string Message;

    public string ToLogString()
    {
        return $"{VpnErrorCode} ({(int)VpnErrorCode}): {Message}";
    }
}
