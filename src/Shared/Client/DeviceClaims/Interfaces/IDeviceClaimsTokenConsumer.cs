namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Hands the device-claims token to the gateway logic.
/// </summary>
public interface IDeviceClaimsTokenConsumer
{
}
