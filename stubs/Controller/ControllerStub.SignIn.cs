using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Stubs.Controller;

/// <summary>
/// The sign-ins that are not a password. An external ("Saml") provider: authentication without
/// a token answers 303 with the link of the provider's sign-in page; the page takes a user name
/// (or, unless switchUser, remembers the browser's last user in a cookie) and redirects to the
/// callback URL with a token (a JWT of the CA with a one-shot id, valid five minutes).
/// A "Certificate" provider: its description carries a one-shot challenge (valid five minutes);
/// authentication takes the challenge signed by the key of a certificate that the CA issued to
/// one of the provider's users.
/// </summary>
public sealed partial class ControllerStub
{
    private const string SignInCookie = "stand-in-idp-user";
    private static readonly TimeSpan _signInValidity = TimeSpan.FromMinutes(5);

    private readonly HashSet<string> _samlResponseIds = [];
    private readonly Dictionary<string, DateTimeOffset> _challenges = [];

    private void MapExternalSignIn()
    {
        _app.MapGet("/saml/{providerName}/sign-in", (string providerName, bool switchUser, HttpRequest request) =>
        {
            var provider = _config.IdentityProviders.Find(provider => provider.Name == providerName && provider.Type == "Saml");
            if (provider != null && !switchUser && request.Cookies[SignInCookie] is { } username && FindUser(username)?.IdentityProvider == provider.Name)
            {
                return RedirectToCallback(provider, FindUser(username), request);
            }

            return provider == null
                ? Results.NotFound()
                : Results.Content($"<html><body><h1>{WebUtility.HtmlEncode(provider.Name)}</h1><form method=\"post\">" +
                    "User name <input name=\"username\" autofocus> <button>Sign in</button></form></body></html>", "text/html");
        });
        _app.MapPost("/saml/{providerName}/sign-in", async (string providerName, HttpRequest request) =>
        {
            var user = FindUser((await request.ReadFormAsync())["username"]);
            var provider = _config.IdentityProviders.Find(provider => provider.Name == providerName && provider.Type == "Saml");
            return provider == null || user?.IdentityProvider != provider.Name
                ? Results.Content("Unknown user.", "text/plain", Encoding.UTF8, StatusCodes.Status401Unauthorized)
                : RedirectToCallback(provider, user, request);
        });
        _app.MapGet("/saml/{providerName}/callback", (HttpRequest request) =>
            Results.Content($"Signed in. The client completes the sign-in with: setMimeUrl \"{request.GetDisplayUrl()}\"", "text/plain"));
    }

    private IResult SignInLink(ProviderNameObject provider, bool switchUser) =>
        Results.Content(new SeeOtherRestErrorContract
        {
            Message = "Sign in with the identity provider.",
            Location = $"https://127.0.0.1:{Port}/saml/{Uri.EscapeDataString(provider.Name)}/sign-in?switchUser={(switchUser ? "true" : "false")}",
        }.ToJson(), "application/json", Encoding.UTF8, StatusCodes.Status303SeeOther);

    private IResult RedirectToCallback(ProviderNameObject provider, UserConfig user, HttpRequest request)
    {
        var now = DateTimeOffset.UtcNow;
        var id = Guid.NewGuid().ToString();
        lock (_samlResponseIds)
        {
            _samlResponseIds.Add(id);
        }

        var samlResponse = _authority.SignJwt(new ClaimsTokenInfo
        {
            Username = user.Username,
            DistinguishedName = DistinguishedName(user),
            TokenId = id,
            IssuedAt = Seconds(now),
            Expires = Seconds(now + _signInValidity),
        });
        request.HttpContext.Response.Cookies.Append(SignInCookie, user.Username, new CookieOptions { Secure = true, HttpOnly = true });
        return Results.Redirect($"https://127.0.0.1:{Port}/saml/{Uri.EscapeDataString(provider.Name)}/callback?samlResponse={samlResponse}");
    }

    private UserConfig UserOfSamlResponse(string samlResponse)
    {
        var claims = _authority.VerifyJwt<ClaimsTokenInfo>(samlResponse);
        lock (_samlResponseIds)
        {
            return claims != null && _samlResponseIds.Remove(claims.TokenId) && claims.Expires >= Seconds(DateTimeOffset.UtcNow)
                ? FindUser(claims.Username)
                : null;
        }
    }

    private string IssueChallenge()
    {
        var challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        lock (_challenges)
        {
            foreach (var expired in _challenges.Where(entry => entry.Value < DateTimeOffset.UtcNow).ToList())
            {
                _challenges.Remove(expired.Key);
            }

            _challenges[challenge] = DateTimeOffset.UtcNow + _signInValidity;
        }

        return challenge;
    }

    /// <summary>
    /// The user the certificate names (its common name), when the challenge is one this controller
    /// issued and still open, the CA issued the certificate and its key made the signature.
    /// </summary>
    private UserConfig UserOfSignedData(SignedData signedData)
    {
        lock (_challenges)
        {
            if (signedData?.Data == null || !_challenges.Remove(signedData.Data, out var expires) || expires < DateTimeOffset.UtcNow)
            {
                return null;
            }
        }

        try
        {
            using var certificate = X509Certificate2.CreateFromPem(signedData.Certificate);
            using var key = certificate.GetRSAPublicKey();
            return _authority.Issued(certificate) &&
                key.VerifyData(Encoding.UTF8.GetBytes(signedData.Data), Convert.FromBase64String(signedData.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                ? FindUser(certificate.GetNameInfo(X509NameType.SimpleName, false))
                : null;
        }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes USER.pem (certificate and key; the key encrypted with the user's PIN when set) for
    /// each user of a certificate provider, for the client's certificate folder.
    /// </summary>
    public void WriteUserCertificates(string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (var user in _config.Users.Where(user => _config.IdentityProviders.Exists(provider => provider.Name == user.IdentityProvider && provider.Type == "Certificate")))
        {
            using var key = RSA.Create(2048);
            var certificate = _authority.SignClientCertificate(key.ExportSubjectPublicKeyInfoPem(), DistinguishedName(user), TimeSpan.FromDays(365));
            var keyPem = user.CertificatePin == null
                ? key.ExportPkcs8PrivateKeyPem()
                : key.ExportEncryptedPkcs8PrivateKeyPem(user.CertificatePin, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000));
            File.WriteAllText(Path.Combine(folder, user.Username + ".pem"), certificate + "\n" + keyPem + "\n");
        }
    }
}
