/*
 * Calls a controller's REST API through an IRestFetcher for sign-in, OTP, authorization,
 * certificates, identity-provider lookup, device scripts, log upload and logout. Most calls build
 * a bearer header from the caller's claims token and send it through Request. Request puts the
 * HTTP method in front of the path, as in "GET:" or "POST:", and turns a 406 reply into a
 * version-incompatibility exception. Authentication replies that carry device-script checksums
 * keep those scripts only when a signed Verified DNS Names JWT lists this controller's hostname or
 * its SHA-256 hash. OTP seed setup switches this instance to GET for good once the controller
 * rejects the POST form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Each instance is bound to one fetcher and one controller hostname. The hostname is used only
    /// to check Verified DNS Names JWTs and does not choose where requests go.
    /// </summary>
    public class ControllerFetcher : IControllerFetcher, IDisposable
    {
        private IRestFetcher _fetcher;
        private readonly string _hostname;
        /// <summary>
        /// Starts false and is set to true only in InitializeOtpSeed. Nothing resets it, so the GET
        /// fallback lasts as long as the instance.
        /// </summary>
        private bool _oldController;

        public ControllerFetcher(IRestFetcher fetcher, string hostname)
        {
            _fetcher = fetcher;
            _hostname = hostname;
        }

        /// <summary>
        /// Paths carry no HTTP method; each call site adds "GET:" or "POST:". Entries with {0} or
        /// {1} are filled in with string.Format before use.
        /// </summary>
        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";
        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
        private const string UriAuthorization = "/authorization/";
        private const string UriEnterPassword = "/authentication/enter-password";
        private const string UriSignCertificate = "/certificate-authority/csr/client/";
        private const string UriCaCertificate = "/certificate-authority/ca/";
        private const string UriNextCaCertificate = "/certificate-authority/ca/next";
        private const string UriProviderNames = "/identity-providers/";
        private const string UriProviderNamesId = "/identity-providers/by-id/";
        private const string UriDeviceScriptsDownload = "/device-scripts/download";
        private const string UriUploadLogs = "/logs/{0}?hostname={1}";
        private const string UriLogout = "/authentication/logout/";

        public void Connect()
        {
            _fetcher.Connect();
        }

        /// <summary>
        /// Disposing also disposes the fetcher passed to the constructor, so the caller should not
        /// keep using that fetcher afterwards.
        /// </summary>
        public void Dispose()
        {
            _fetcher?.Dispose();
        }

        /// <summary>
        /// Without a device claims token only ClaimsToken is set in the contract, and
        /// UntrustedClaimsToken keeps its default value. The device token, when present, is first
        /// turned into a token string by TokenParser.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken,
            DeviceClaimsToken deviceClaimsToken = null)
        {
            AuthTokenContract claimsTokenContract;

            if (deviceClaimsToken != null)
                claimsTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token,
                    UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                };
            else
                claimsTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token,
                };

            var header = new AuthorizationHeader
            {
                Authorization = CreateAuthorizationBearer(claimsTokenContract),
            };
            // Only the header length is logged, so the token itself stays out of the log.
            Log.Debug($"AuthorizationHeader size={header.Authorization.Length}");
            return header;
        }

        /// <summary>
        /// Serializes the contract to UTF-8 JSON and Base64-encodes it. For example, 300 JSON bytes
        /// give 400 Base64 characters, so the full header value "Bearer " plus payload is 407
        /// characters.
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
            var base64 = Convert.ToBase64String(json);
            return $"Bearer {base64}";
        }

        /// <summary>
        /// The location must already begin with the method prefix. Only HttpNotAcceptableException
        /// is turned into ControllerApiVersionIncompatibleException, with the parsed error body
        /// attached; every other exception from the fetcher passes through unchanged.
        /// </summary>
        private TOut Request<TOut, TIn>(string location, TIn data, AuthorizationHeader header = null, int extraTimeout = 0) where TOut : new()
        {
            try
            {
                return _fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout);
            }
            catch (HttpNotAcceptableException e)
            {
                var contract = NotAcceptableRestErrorContract.FromBody(e.Body);
                throw new ControllerApiVersionIncompatibleException
                    (e.Message, e, contract);
            }
        }

        public void ResetConnection()
        {
            _fetcher.ResetConnection();
        }

        /// <summary>
        /// Returns the parsed contract and whether a test key verified it. The embedded PEM public
        /// key is tried first. After a CryptographicException, each key in
        /// LicensePublicKeys.LicenseTestPublicKeys is tried in order, and the first to verify wins.
        /// A FormatException from any attempt, or failure on every key, gives (null, false); other
        /// exception types propagate.
        /// </summary>
        private static (VerifiedDnsNamesContract, bool) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
        {
            try
            {
                try
                {
                    var dnsNames =
                            TokenParser.ParseJwt<VerifiedDnsNamesContract>
                            (jwt,
                                "-----BEGIN PUBLIC KEY-----\nMIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\nny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\nsAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\nj6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\nLGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\nZ/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\nh+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\nd/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\nh/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\nMrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\nF4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n-----END PUBLIC KEY-----");
                    return (dnsNames, false);
                }
                catch (CryptographicException e)
                {
                    Log.Warn($"Failed to verify Verified DNS Names JWT. {e.Message}. Will try with the test keys.");
                    foreach (var key in LicensePublicKeys.LicenseTestPublicKeys)
                    {
                        try
                        {

                            var dnsNames =
                                    TokenParser.ParseJwt<VerifiedDnsNamesContract>
                                    (jwt,
                                        key);
                            return (dnsNames, true);
                        }
                        catch (CryptographicException)
                        {
                            // Try next key
                        }
                    }

                    Log.Warn($"Failed to verify Verified DNS Names JWT with the test keys as well. {e.Message}. Ignoring it.");
                }
            }
            catch (FormatException e)
            {
                Log.Warn($"Format error on Verified DNS Names JWT. {e.Message}. Ignoring it.");
            }

            return (null, false);
        }

        /// <summary>
        /// Checks the JWTs in order and returns true at the first usable one that names the
        /// hostname or lists its SHA-256 hash. An empty list, or one where every JWT fails to
        /// verify, has expired or is rejected, returns false.
        /// </summary>
        private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
        {
            var hash = Crypto.ComputeSha256Hash(_hostname);

            Log.Debug($"Validating Verified DNS Names JWTs for Controller Hostname. Hostname: {_hostname}, Hash: {hash}");

            foreach (var verifiedDnsNamesJwt in verifiedDnsNamesJwts)
            {
                var (parsedJwt, isTestKey) = VerifyAndParseVerifiedDnsNamesJwt(verifiedDnsNamesJwt);

                if (parsedJwt == null)
                {
                    continue;
                }

                Log.Debug($"Successfully verified Verified DNS Names JWT. Expiration: {parsedJwt.Expiration}, " +
                          $"Names: {parsedJwt.Names.ToArrayString()}, Hashes: {parsedJwt.Hashes.ToArrayString()}");

                // Expiration is compared against UTC now, so it is expected to be a UTC time.
                if (parsedJwt.Expiration < DateTime.UtcNow)
                {
                    Log.Warn("Verified DNS Names JWT is expired. Ignoring it.");
                    continue;
                }

                // Tokens verified with a test key are accepted only near their expiry. A
                // test-signed token that expires in 10 days is skipped, while one that expires in
                // 3 days goes on to the hostname check.
                if (isTestKey)
                {
                    if ((parsedJwt.Expiration - DateTime.UtcNow).TotalDays > 7)
                    {
                        Log.Warn("Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
                        continue;
                    }
                }
                // Either form can match: the plain hostname in Names or its hash in Hashes.
                if (parsedJwt.Names.Contains(_hostname) || parsedJwt.Hashes.Contains(hash))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Always POSTs to the given location and parses the claims token from the reply. The
        /// Verified DNS Names check runs only when the reply lists device-script checksums.
        /// </summary>
        private AuthenticationData RequestAuthenticationResponse<TContract>(TContract authenticationContract,
            AuthorizationHeader authorizationHeader,
            string location,
            int extraTimeout = 0)
        {
            var response =
                    Request<AuthenticationResponseContract, TContract>("POST:" + location, authenticationContract, authorizationHeader,
                        extraTimeout);
            var claimsToken = TokenParser.ParseClaimsToken(response.ClaimsToken);
            var onDemandClaims = response.OnDemandClaims;
            var deviceScriptChecksums = response.DeviceScriptChecksums;

            // When the scripts cannot be tied to this controller, only the "runScript" on-demand
            // claims and the checksum list are dropped. Other claims and all remaining reply
            // fields are passed on.
            if (deviceScriptChecksums.Count > 0)
            {
                if (response.VerifiedDnsNamesJwts.Count == 0)
                {
                    Log.Warn("Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
                else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(response.VerifiedDnsNamesJwts))
                {
                    Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
            }

            return new AuthenticationData(claimsToken, onDemandClaims,
                deviceScriptChecksums,
                response.OnBoardingCookie,
                response.DnsServers,
                response.DnsSearchDomains,
                response.BlockLocalDnsRequests,
                response.EnforceWindowsNetworkProfileAsDomain,
                response.PasswordWarning,
                response.InactivityTimeoutMinutes,
                response.NetworkInactivityTimeoutEnabled
            );
        }

        /// <summary>
        /// The first call tries POST with the password and provider id in the body. After the
        /// controller has rejected POST, later calls go straight to GET.
        /// </summary>
        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            if (_oldController)
            {
                return OldInitializeOtpSeed(claimsToken, providerId);
            }

            Log.Trace("[InitializeOtpSeed]");
            var header = CreateAuthorizationHeader(claimsToken);
            try
            {
                return Request<OtpInitializationResponseContract, object>(
                    $"POST:{UriInitializeOtpSeedPost}",
                    new OtpInitializeRequestContract
                    {
                        UserPassword = password,
                        ProviderId = providerId.ToString()
                    },
                    header
                ).ToSeed();
            }
            catch (HttpNotAllowedException)
            {
                // Set before the GET retry, so the flag stays true even if the GET also fails.
                _oldController = true;
                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
        }

        /// <summary>
        /// The GET form puts the provider id in the query string and sends no password.
        /// </summary>
        private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId)
        {
            Log.Trace("[InitializeOtpSeed]");
            var header = CreateAuthorizationHeader(claimsToken);

            return Request<OtpInitializationResponseContract, object>(
                $"GET:{string.Format(UriInitializeOtpSeedGet, providerId)}",
                null,
                header
            ).ToSeed();
        }

        /// <summary>
        /// When no claims token exists yet, the request is sent without an Authorization header.
        /// The onboarding cookie is copied into the contract built by the identity provider.
        /// </summary>
        public AuthenticationData GetClaimsToken(IdentityProvider provider,
            DeviceInfo deviceInfo,
            ClaimsToken claimsToken,
            string onBoardingCookie)
        {
            Log.Debug($"Credentials '{provider}'");

            var data = provider.CreateAuthenticationContract(deviceInfo);
            data.OnBoardingCookie = onBoardingCookie;
            AuthorizationHeader header = null;
            if (claimsToken != null)
            {
                header = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(data, header, UriAuthentication);
        }

        /// <summary>
        /// Sends a GET with no body and returns only the new claims token. The rest of the
        /// authentication reply is ignored here, and no device-script check takes place.
        /// </summary>
        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            Log.Debug("Refreshing ClaimsToken");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var response = Request<AuthenticationResponseContract, AuthTokenContract>(
                $"GET:{UriAuthenticationRefresh}", null, authorizationHeader);
            return TokenParser.ParseClaimsToken(response.ClaimsToken);
        }

        /// <summary>
        /// Sends both the claims token and the device claims token in one bearer header. It also
        /// passes an extra timeout of 5 to the fetcher.
        /// </summary>
        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
        {
            var extraTimeout = 5;
            try
            {
                var header = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
                var response = 
                    Request<AuthorizationResponseContract, AuthTokenContract>($"GET:{UriAuthorization}", null, header, extraTimeout);
                return TokenParser.ParseAuthorizationData(response);
            }
            catch (ArgumentNullException)
            {
                Log.Error("System.Text.Json claims there is a null key. " + deviceClaimsToken);
                throw;
            }
        }

        /// <summary>
        /// Unauthenticated POST that uses the contract built by the identity provider from the
        /// device info.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            Log.Trace("[InitializeOnBoardingOtpSeed]");
            var data = provider.CreateAuthenticationContract(deviceInfo);

            return Request<OtpInitializationResponseContract, LoginContract>(
                $"POST:{UriInitializeOnBoardingOtpSeed}", data).ToSeed();
        }

        /// <summary>
        /// Adds the OTP and the RADIUS state to the provider-built contract. As in GetClaimsToken,
        /// the header is sent only when a claims token is given, and the caller's extraTimeout is
        /// passed through.
        /// </summary>
        public AuthenticationData OnBoardWithOtp(IdentityProvider provider,
            ClaimsToken claimsToken,
            DeviceInfo deviceInfo,
            string otp,
            string onBoardingRadiusState,
            int extraTimeout)
        {
            Log.Trace("[OnBoardWithOtp]");

            var data = provider.CreateAuthenticationContract(deviceInfo);
            data.Otp = new OnBoardingOtp { Otp = otp, State = onBoardingRadiusState };

            AuthorizationHeader header = null;

            if (claimsToken != null)
            {
                header = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(data, header, UriOnBoardingOtpAuthentication, extraTimeout);
        }

        /// <summary>
        /// A non-empty State selects the RADIUS contract, which also carries that state; otherwise
        /// the plain OTP contract is sent. Only the claims token is returned, although the full
        /// script check still runs inside RequestAuthenticationResponse.
        /// </summary>
        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            Log.Debug($"'{info}'");

            var header = CreateAuthorizationHeader(claimsToken);

            OtpContract data;

            if (!string.IsNullOrEmpty(info.State))
            {
                data = new RadiusOtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId,
                    State = info.State
                };
            }
            else
            {
                data = new OtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId
                };
            }

            return RequestAuthenticationResponse(data,
                header,
                UriOtpAuthentication, info.Timeout).ClaimsToken;
        }

        /// <summary>
        /// Copies every credential field from info, whichever are set, and lets the controller
        /// decide which to use. Only the claims token from the reply is returned.
        /// </summary>
        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            Log.Debug($"'{info}'");

            var header = CreateAuthorizationHeader(claimsToken);

            EnterPasswordContract data = new EnterPasswordContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                SamlResponse = info.SamlToken,
                IdToken = info.IdToken,
                SignedData = info.SignedData,
                Password = info.Password,
                ProviderId = info.RemedyProperties.ProviderId != Guid.Empty ? 
                    info.RemedyProperties.ProviderId.ToString() : null,
            };

            return RequestAuthenticationResponse(data,
                header,
                UriEnterPassword).ClaimsToken;
        }

        /// <summary>
        /// Sends the public key string for signing and returns the certificate text. It returns
        /// null when the fetcher returns no result.
        /// </summary>
        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            var header = CreateAuthorizationHeader(claimsToken);
            var data = new PublicKeyContract { PublicKey = publicKey };
            var result = Request<CertificateContract, PublicKeyContract>(
                $"POST:{UriSignCertificate}", data, header);
            return result?.Certificate;
        }

        /// <summary>
        /// Needs no authorization header. It returns null when the reply is null.
        /// </summary>
        public string GetCaCertificate()
        {
            Log.Debug("Retrieve CaCertificate");

            var data = Request<CertificateContract, object>($"GET:{UriCaCertificate}", null);
            return data?.Certificate;
        }

        /// <summary>
        /// Unlike GetCaCertificate, this call is authenticated with the claims token.
        /// </summary>
        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            Log.Debug("Retrieve next CaCertificate");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var data = Request<CertificateContract, object>($"GET:{UriNextCaCertificate}", null, authorizationHeader);
            return data?.Certificate;
        }

        /// <summary>
        /// The name is percent-escaped into the path. Only a 404 gives null; every other error
        /// propagates to the caller.
        /// </summary>
        public ProviderNameObject GetProviderByName(string name)
        {
            try
            {
                return Request<ProviderNameObject, object>($"GET:{UriProviderNames}{Uri.EscapeDataString(name)}", null);
            }
            catch (HttpNotFoundException)
            {
                // 404, we leave the IdentityProviders untouched
                return null;
            }
        }

        /// <summary>
        /// Treats an IOException the same as a 404 and returns null, so callers cannot tell a
        /// connection failure from an unknown provider.
        /// </summary>
        public ProviderNameObject GetProviderById(Guid id)
        {
            try
            {
                return Request<ProviderNameObject, object>($"GET:{UriProviderNamesId}{Uri.EscapeDataString(id.ToString())}", null);
            }
            catch (Exception e) when (e is HttpNotFoundException || e is System.IO.IOException)
            {
                // 404 or connection issue, we leave the IdentityProviders untouched
                return null;
            }
        }

        /// <summary>
        /// Each name is URL-encoded and repeated as a name parameter. For example ["a b", "c"]
        /// gives "?name=a+b&amp;name=c", and an empty list gives "?name=" with an empty value.
        /// </summary>
        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            Log.Debug("Downloading scripts");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var result = Request<DeviceScriptFilesContract, object>
                ($"GET:{UriDeviceScriptsDownload}?name=" + string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode)),
                    null, authorizationHeader);
            // Returns Data without a null check on the reply.
            return result.Data;
        }

        /// <summary>
        /// Goes straight to the fetcher's UploadAsync rather than Request, so a 406 here is not
        /// turned into ControllerApiVersionIncompatibleException. The id and hostname are inserted
        /// without escaping, so id "42" and host "h" give "/logs/42?hostname=h".
        /// </summary>
        public async Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string controllerHostname)
        {
            Log.Debug("Uploading logs");
            var uploadAuthorizationHeader = CreateAuthorizationHeader(claimsToken);
            var uri = string.Format(UriUploadLogs, id, controllerHostname);
            await _fetcher.UploadAsync(uri, filePath, uploadAuthorizationHeader).ConfigureAwait(false);
        }

        /// <summary>
        /// POSTs with no body and discards the reply; any exception from the fetcher reaches the
        /// caller.
        /// </summary>
        public void Logout(ClaimsToken claimsToken)
        {
            var header = CreateAuthorizationHeader(claimsToken);
            Request<object, object>($"POST:{UriLogout}", null, header);
        }
    }
}
