using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// Verifies and decodes the JWTs the controller issues.
/// </summary>
public static class TokenParser
{
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken) => throw new NotImplementedException();

    /// <summary>
    /// Throws CryptographicException when the signature does not verify with the PEM public key,
    /// and FormatException when the token is malformed.
    /// </summary>
    public static T ParseJwt<T>(string jwt, string rsaPublicKeyPem) => throw new NotImplementedException();

    /// <summary>
    /// Throws InvalidClaimsTokenException when the token cannot be read.
    /// </summary>
    public static ClaimsToken ParseClaimsToken(string claimsToken) => throw new NotImplementedException();

    public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract response) => throw new NotImplementedException();
}
