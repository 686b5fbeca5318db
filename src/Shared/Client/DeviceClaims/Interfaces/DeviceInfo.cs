namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// The device facts sent with an authentication.
/// </summary>
public class DeviceInfo
{
}
