/*
 * Builds and reads JWTs made of three base64url parts joined by dots. CreateDeviceClaimsToken
 * emits an unsigned token. ParseJwt checks the header's alg and the RS256 signature before
 * decoding the payload, while ParseClaimsToken and ParseAuthorizationData only decode payloads.
 * Every read goes through Split, then DecodeBytes, then Decode, and each step turns bad input into
 * FormatException.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens.Contracts;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// Verifies and decodes the JWTs the controller issues.
/// </summary>
public static class TokenParser
{
    /// <summary>
    /// An unsigned JWT ("alg": "none") of the device claims: the controller takes them as untrusted.
    /// </summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken) =>
        Base64Url.EncodeToString("{\"alg\":\"none\",\"typ\":\"JWT\"}"u8) + "." +
        Base64Url.EncodeToString(Encoding.UTF8.GetBytes(deviceClaimsToken.ToJson())) + ".";

    /// <summary>
    /// Throws CryptographicException when the signature does not verify with the PEM public key,
    /// and FormatException when the token is malformed.
    /// </summary>
    public static T ParseJwt<T>(string jwt, string rsaPublicKeyPem)
    {
        var parts = Split(jwt);
        // A missing alg, or any other algorithm including "none", fails here before the key is
        // touched.
        if (Decode<Dictionary<string, JsonElement>>(parts[0]).GetValueOrDefault("alg").ToString() != "RS256")
        {
            throw new CryptographicException("The token is not signed with RS256.");
        }

        // The key is disposed when the method returns, whether or not verification passes.
        using var key = RSA.Create();
        key.ImportFromPem(rsaPublicKeyPem);
        // The signed bytes are the header and payload text exactly as they appear in the token,
        // not a re-encoding. The signature is checked as PKCS#1 v1.5 over SHA-256.
        if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), DecodeBytes(parts[2]), HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("The token's signature does not verify.");
        }

        // The payload is decoded only after the signature has verified.
        return Decode<T>(parts[1]);
    }

    /// <summary>
    /// Throws InvalidClaimsTokenException when the token cannot be read.
    /// </summary>
    public static ClaimsToken ParseClaimsToken(string claimsToken)
    {
        try
        {
            // Decodes the payload without checking any signature, and keeps the raw token
            // alongside it.
            return new ClaimsToken { Token = claimsToken, Info = Decode<ClaimsTokenInfo>(Split(claimsToken)[1]) };
        }
        catch (FormatException e)
        {
            // Wrong part counts, bad base64url, invalid JSON and null payloads all arrive here as
            // FormatException.
            throw new InvalidClaimsTokenException($"The claims token cannot be read: {e.Message}");
        }
    }

    /// <summary>
    /// Throws FormatException when an entitlement token is malformed, and InvalidClaimsTokenException
    /// when the new claims token is.
    /// </summary>
    public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract response)
    {
        // Each entitlement token is decoded, not verified, and a malformed one throws
        // FormatException out of this method.
        var tokens = response.EntitlementTokens.Select(token =>
        {
            var payload = Decode<EntitlementTokenContract>(Split(token)[1]);
            return new EntitlementToken
            {
                Token = token,
                TokenId = payload.TokenId,
                IssuedAt = payload.IssuedAt,
                Expires = payload.Expires,
                SiteInfo = payload.Site,
                TokenInfo = payload.TokenInfo,
                SiteEntitlements = new SiteEntitlement { SiteName = payload.Site?.Name, Entitlements = payload.Entitlements },
            };
        }).ToList();

        // SiteEntitlements holds the same objects as each token's SiteEntitlements, so a change
        // through one shows through the other.
        return new AuthorizationData
        {
            Tokens = tokens,
            SiteEntitlements = tokens.Select(token => token.SiteEntitlements).ToList(),
            MessageOfTheDay = response.MessageOfTheDay,
            ClientSettings = response.ClientSettings,
            ProfileSettings = response.ProfileSettings,
            HelpUrl = response.HelpUrl,
            RingfenceRules = response.RingfenceRules,
            ProxyAutoConfigUrl = response.ProxyAutoConfigUrl,
            ProxyAutoConfigPersist = response.ProxyAutoConfigPersist,
            TrustedNetworkCheckDnsSuffix = response.TrustedNetworkCheckDnsSuffix,
            ClientUpdateUrl = response.ClientUpdateUrl,
            ForceClientUpdate = response.ForceClientUpdate,
            ClaimsToken = response.ClaimsToken == null ? null : ParseClaimsToken(response.ClaimsToken),
        };
    }

    private static string[] Split(string jwt)
    {
        // A null token, or a count other than three parts, throws. A trailing dot, as in
        // CreateDeviceClaimsToken's output, still gives three parts with an empty last one.
        var parts = jwt?.Split('.');
        if (parts is not { Length: 3 })
        {
            throw new FormatException("A JWT has three parts separated by dots.");
        }

        return parts;
    }

    private static byte[] DecodeBytes(string part)
    {
        try
        {
            return Base64Url.DecodeFromChars(part);
        }
        catch (FormatException e)
        {
            throw new FormatException($"A JWT part is not base64url: {e.Message}", e);
        }
    }

    private static T Decode<T>(string part)
    {
        try
        {
            var value = Encoding.UTF8.GetString(DecodeBytes(part)).ToObject<T>();
            // A part whose JSON is the literal null deserializes to null and is rejected here.
            return value ?? throw new FormatException("A JWT part is empty.");
        }
        catch (JsonException e)
        {
            throw new FormatException($"A JWT part is not JSON: {e.Message}", e);
        }
    }
}
