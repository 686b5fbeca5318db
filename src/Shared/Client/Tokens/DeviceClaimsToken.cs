namespace Shared.Client.Tokens;

/// <summary>
/// The device claims sent with /authorization/ as the untrusted claims token.
/// </summary>
public class DeviceClaimsToken
{
}
