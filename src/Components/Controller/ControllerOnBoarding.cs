using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Secure-storage keys of the on-boarding cookie. Every key starts with GetOnBoardingPrefix of
/// the CA, because a CA migration renames the stored keys by that prefix.
/// </summary>
public static class ControllerOnBoarding
{
    /// <summary>
    /// Null when no key can be derived from the provider: only a user name gives one, so that the
    /// key matches the one built from the claims token's user name.
    /// </summary>
    public static string DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo) =>
        provider is CredentialProvider { Credentials.Username: { } username }
            ? DistinguishedOnBoardingCookieKey(caCertificate, username, deviceInfo)
            : null;

    public static string DistinguishedOnBoardingCookieKey(string caCertificate, string username, DeviceInfo deviceInfo) =>
        GetOnBoardingPrefix(caCertificate) + username;

    public static string GetOnBoardingPrefix(string caCertificate) => caCertificate.GetSha256ThumbprintLower() + "/";
}
