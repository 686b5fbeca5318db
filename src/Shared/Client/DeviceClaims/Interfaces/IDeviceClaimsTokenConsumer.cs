using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Hands the device-claims token to the gateway logic.
/// </summary>
public interface IDeviceClaimsTokenConsumer
{
    /// <summary>
    /// Null until device claims have been evaluated.
    /// </summary>
    DeviceClaimsToken DeviceClaimsToken { get; }
}
