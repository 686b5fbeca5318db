using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Secure-storage keys of the on-boarding cookie. Every key starts with GetOnBoardingPrefix of
/// the CA, because a CA migration renames the stored keys by that prefix.
/// </summary>
public static class ControllerOnBoarding
{
    /// <summary>
    /// Null when no key can be derived from the provider.
    /// </summary>
    public static string DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo) =>
        throw new NotImplementedException();

    public static string DistinguishedOnBoardingCookieKey(string caCertificate, string username, DeviceInfo deviceInfo) =>
        throw new NotImplementedException();

    public static string GetOnBoardingPrefix(string caCertificate) => throw new NotImplementedException();
}
