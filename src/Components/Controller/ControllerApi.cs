/*
 * Wraps a ControllerCoreApi that makes the controller calls and keeps the client-side state around
 * those calls: claims and entitlement tokens in the token provider, on-boarding cookies and CA
 * certificates in secure storage, and device claims in the claims handler. A sign-in
 * (UpdateClaimsTokenAsync or ValidateOnBoardingOtpAsync) ends in HandlePostAuthenticationAsync,
 * which stores any new on-boarding cookie and the authentication data, then starts a device claims
 * update whose input lists are cached for later scheduled updates. When a call fails because the
 * controller's CA is rejected, several methods call MigrateNextCaCertificate and retry once with
 * the next stored CA. Most calls read the current claims token from the token provider, so they
 * need a prior successful authentication, and the core API must have been initialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Besides the controller API, the instance serves as the VPN and CA certificate fetcher:
    /// RetrieveVpnCertificate passes this object itself to the certificate provider.
    /// </summary>
    public class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        readonly ISecureStorage secureStorage;
        readonly ISystemInformationProvider systemInformationProvider;
        readonly ICertificateProvider certificateProvider;
        readonly ITokenProvider tokenProvider;
        readonly IDeviceClaimsHandler deviceClaimsHandler;
        readonly Setup.Setup setup;
        readonly ControllerCoreApi _coreApi;

        /// <summary>
        /// Last lists passed to RunDeviceClaimsUpdateAsync, replayed by
        /// StartScheduledDeviceClaimUpdateAsync; both stay null until the first run.
        /// </summary>
        List<OnDemandClaimContract> _onDemandClaims;
        List<DeviceScriptChecksumContract> _deviceScriptChecksums;

        /// <summary>
        /// Raised only from UpdateEntitlementTokensAsync, when no entitlement tokens come back but
        /// the profile settings are marked admin-controlled and forced.
        /// </summary>
        public event Func<ProfileSettingsContract, Task> OnForceProfileSettingsAsync;

        public ControllerApi(
            ISecureStorage secureStorage,
            ISystemInformationProvider systemInformationProvider,
            ICertificateProvider certificateProvider,
            ITokenProvider tokenProvider,
            Setup.Setup setup,
            IDeviceClaimsHandler deviceClaimsHandler,
            OverrideSrcIpProvider overrideSrcIpProvider,
            int connectionTimeout)
        {
            this.secureStorage = secureStorage;
            this.systemInformationProvider = systemInformationProvider;
            this.certificateProvider = certificateProvider;
            this.tokenProvider = tokenProvider;
            this.setup = setup;
            this.deviceClaimsHandler = deviceClaimsHandler;
            // The core API is created here but has no controller URL or CA until Initialize or
            // Reinitialize is called; IsInitialized reports that state.
            _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
        }

        public bool IsInitialized => _coreApi.IsInitialized;

        public void CleanUp()
        {
            _coreApi.CleanUp();
            deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection()
        {
            _coreApi.ResetConnection();
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            _coreApi.Initialize(controllerUrl, caCertificate);
        }

        public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
        {
            // Unlike Initialize, the CA is not passed in but taken from the certificate provider's
            // current value, so it follows any earlier CA migration.
            _coreApi.ReinitializeFetcher(controllerUrl, apiVersion, certificateProvider.CaCertificate);
        }

        public ProviderNameObject FetchIdentityProviderByName(string name)
        {
            return _coreApi.GetIdentityProviderByName(name);
        }

        public ProviderNameObject FetchIdentityProviderById(Guid id)
        {
            return _coreApi.GetIdentityProviderById(id);
        }

        public async Task RunDeviceClaimsUpdateAsync(
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // Cached before the update starts so a scheduled update replays the same claims and
            // script checksums.
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;
            await deviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums, downloadFunction);
        }

        public async Task StartScheduledDeviceClaimUpdateAsync()
        {
            Log.Debug("Starting a scheduled device claim update");
            // The download lambda reads tokenProvider.ClaimsToken when a download happens, so it
            // uses whatever claims token is current then, not the one from the original
            // authentication.
            await deviceClaimsHandler.StartDeviceClaimsUpdateAsync(_onDemandClaims, _deviceScriptChecksums, scriptsToDownload => _coreApi.DownloadScripts(tokenProvider.ClaimsToken, scriptsToDownload));
        }

        public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            // The key can be null; then no cookie is read here, and HandlePostAuthenticationAsync
            // tries to derive a key from the authenticated username instead.
            var onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(certificateProvider.CaCertificate, provider, systemInformationProvider.DeviceInfo);

            string onBoardingCookie = null;
            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = secureStorage.FetchOnBoardingCookie(onBoardingKey);

                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    // An empty stored value is turned into null so the core API receives only null
                    // for "no cookie".
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            var authenticationData = _coreApi.GetClaimsToken(provider, systemInformationProvider.DeviceInfo, tokenProvider.ClaimsToken, onBoardingCookie);
            var postAuthenticationResponse = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);
            // The provider's token is discarded only after the post-authentication work completes;
            // if GetClaimsToken or the device claims update throws, this line is not reached.
            provider.DiscardToken();
            return postAuthenticationResponse;
        }

        public async Task<AuthorizationData> UpdateEntitlementTokensAsync()
        {
            Log.Info("Retrieving entitlement tokens.");

            var authorizationData = _coreApi.Authorize(tokenProvider.ClaimsToken, deviceClaimsHandler.DeviceClaimsToken);
            // The token provider's AuthorizationData is replaced only when at least one token
            // arrives; with zero tokens the previous authorization data stays in place and the
            // other fields are not logged.
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");

                // A sorted set removes duplicate policy names across sites and orders the log
                // line: sites with {B, A} and {A, C} log "Policies: A, B, C".
                var policies = new SortedSet<string>();
                foreach (var entitlement in authorizationData.SiteEntitlements)
                {
                    Log.Info(entitlement.ToEntitlementLogString());
                    policies.UnionWith(
                        entitlement.Entitlements
                            .SelectMany(entitlement => entitlement.PolicyNames)
                            .ToHashSet());
                }
                Log.Info("Policies: " + string.Join(", ", policies));

                var ringfenceRules = authorizationData.RingfenceRules;
                if (ringfenceRules != null && ringfenceRules.Count > 0)
                {
                    Log.Info($"{ringfenceRules.Count} Ringfence Rules are received.");
                }

                var pacUrl = authorizationData.ProxyAutoConfigUrl;
                if (!string.IsNullOrEmpty(pacUrl))
                {
                    // An empty string when persisting and "not" otherwise, inserted into the log
                    // sentence below.
                    string persist = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{pacUrl}' is received." +
                        $" It will {persist} persist.");
                }

                var dnsSuffix = authorizationData.TrustedNetworkCheckDnsSuffix;
                if (!string.IsNullOrEmpty(dnsSuffix))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{dnsSuffix}' is received.");
                }

                if (authorizationData.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {authorizationData.ClientSettings}");
                }

                if (authorizationData.ProfileSettings != null)
                {
                    Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
                }

                if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
                {
                    Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");
                }

                // Stored only after all logging, so the token provider gets the whole
                // authorization result at once.
                tokenProvider.AuthorizationData = authorizationData;
            }
            else if (authorizationData.ProfileSettings is { ControlledByAdmin: true, Force: true })
            {
                Log.Info($"Received profile configuration with authorization failure, usually triggered by a Stop Policy: {authorizationData.ProfileSettings}");
                // Awaits the forced profile handlers before the claims token below is updated and
                // the data returned.
                await AsyncEvent.InvokeAsync(OnForceProfileSettingsAsync, authorizationData.ProfileSettings).ConfigureAwait(false);
            }

            // Applied whether or not entitlement tokens were returned, so a failed authorization
            // can still refresh the claims token.
            if (authorizationData.ClaimsToken != null)
            {
                tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
            }

            return authorizationData;
        }

        public bool UpdateVpnCertificate()
        {
            Log.Info("Retrieving VPN certificate.");
            // A missing claims token makes the whole chain null, so both "no token" and "no
            // distinguished name" mark the claims token expired and skip the certificate request.
            if (string.IsNullOrEmpty(tokenProvider.ClaimsToken?.Info.DistinguishedName))
            {
                tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!RetrieveVpnCertificate())
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        bool RetrieveVpnCertificate()
        {
            // Relies on UpdateVpnCertificate having checked that the token and its distinguished
            // name are present.
            var distinguishedName = tokenProvider.ClaimsToken.Info.DistinguishedName;
            // The storage name is built from the controller URL and the distinguished name, so
            // certificates are kept apart per controller and identity.
            string certificateName = ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, distinguishedName);
            return certificateProvider.RetrieveVpnCertificate(this, secureStorage, certificateName);
        }

        async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(AuthenticationData authenticationData, string onBoardingKey)
        {
            // Only when the caller had no key, a key is derived from the authenticated username;
            // if that is null too, no cookie is stored below.
            onBoardingKey ??= ControllerOnBoarding.DistinguishedOnBoardingCookieKey(certificateProvider.CaCertificate, authenticationData.ClaimsToken.Info.Username, systemInformationProvider.DeviceInfo);

            var postAuthenticationResponse = new PostAuthenticationResponse();
            // A cookie is stored only when the controller sent one and a key exists to store it
            // under.
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                postAuthenticationResponse.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," +
                $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");

            // Authentication data is published to the token provider before the device claims
            // update starts.
            tokenProvider.AuthenticationData = authenticationData;
            await RunDeviceClaimsUpdateAsync(
                authenticationData.OnDemandClaims,
                authenticationData.DeviceScriptChecksums,
                scriptsToDownload => _coreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload));
            return postAuthenticationResponse;
        }

        public ClaimsToken RefreshClaimsToken()
        {
            try
            {
                return _coreApi.RefreshClaimsToken(tokenProvider.ClaimsToken);
            }
            catch (CertificateInvalidException e)
            {
                // Retries exactly once, and only when the failure concerns the CA and a next CA
                // was found and migrated; otherwise the original exception is rethrown. A failure
                // of the retry propagates.
                if (!e.InvalidCa || !MigrateNextCaCertificate())
                {
                    throw;
                }

                return _coreApi.RefreshClaimsToken(tokenProvider.ClaimsToken);
            }
        }

        public bool MigrateNextCaCertificate()
        {
            // Returns false when no next CA is stored for the controller host. Otherwise it
            // switches the core API, profile fingerprints, storage prefixes and the certificate
            // provider to the next CA and returns true. The order matters because the fingerprint
            // and prefix steps read the current CA from the certificate provider before it is
            // overwritten.
            var controllerUrl = _coreApi.ControllerUrl;
            Log.Info("SSL certificate of controller '" + controllerUrl.Url.Host + "' was not accepted. " +
                     "Trying the next CA certificate stored in the system.");

            // Try the next CA.
            var nextCa = secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            if (string.IsNullOrEmpty(nextCa))
            {
                // With no alternative CA, a forced certificate update is cleared so nothing is
                // refetched.
                certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");

                // No other CA to try.
                return false;
            }

            // Re-initializes the same controller URL with the next CA so later requests validate
            // against it.
            _coreApi.Initialize(controllerUrl, nextCa);
            Log.Info("Next CA certificate is in use. Migrating storage.");

            // Must run while certificateProvider.CaCertificate still holds the old CA, since the
            // old fingerprint is computed from it.
            MigrateProfilesCaFingerprints(nextCa);

            // Both prefixes are computed before CaCertificate is replaced below; the storage
            // migration moves entries from the current prefix to the next one.
            var currentSiteCaPrefix = ControllerOnBoarding.GetOnBoardingPrefix(certificateProvider.CaCertificate);
            var nextSiteCaPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCa);
            secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, currentSiteCaPrefix, nextSiteCaPrefix);
            certificateProvider.CaCertificate = nextCa;

            // Need to refetch certificate with new CA.
            certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;

            return true;
        }

        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");

            // Only credential providers supply a password; for any other provider null is sent.
            var password = (identityProvider as CredentialProvider)?.Credentials.Password;
            // Assigned before the try because the catch paths fall through to return false with
            // the out value still set.
            otpSeed = null;

            try
            {
                otpSeed = _coreApi.InitializeOtpSeed(tokenProvider.ClaimsToken, providerId, password);
                // A null seed and a logged IO or HTTP failure both end in false; other exception
                // types propagate.
                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException ioException)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {ioException.Message}");
            }
            catch (HttpException httpException)
            {
                Log.Error($"Request to controller during OTP initialization has been rejected. Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
            }

            return false;
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");

            try
            {
                // Same single retry after CA migration as in RefreshClaimsToken. An exception from
                // the retry call inside that catch block is not handled by the later catch clauses
                // of this try.
                return _coreApi.InitializeOnBoardingOtpSeed(provider, systemInformationProvider.DeviceInfo);
            }
            catch (CertificateInvalidException e)
            {
                if (!e.InvalidCa || !MigrateNextCaCertificate())
                {
                    throw;
                }

                return _coreApi.InitializeOnBoardingOtpSeed(provider, systemInformationProvider.DeviceInfo);
            }
            catch (IOException ioException)
            {
                Log.Error($"Connection to controller during on-boarding OTP seed initialization has failed. Reason: {ioException.Message}");
                // Connection failures keep their own message for display, while HTTP rejections
                // below are replaced by a generic internal error.
                throw new ErrorMessageException(ioException.Message);
            }
            catch (HttpException httpException)
            {
                Log.Error($"Request to controller during on-boarding OTP initialization has been rejected. " +
                          $"Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");

            try
            {
                // Matches only a push seed whose SendPassword flag is set; for a credential
                // provider the password replaces the entered OTP.
                if (seed is PushOtp { SendPassword: true })
                {
                    // When push is used with and without password, the seed is stateful so it can indicate whether
                    // a password is needed to send or not to the controller. In this case, set the otp with the
                    // password.
                    if (identityProvider is CredentialProvider credentialProvider)
                    {
                        otp = credentialProvider.Credentials.Password;
                    }
                }

                // Only a RADIUS challenge carries a state; a seed without a timeout sends 0.
                string state = (seed as RadiusChallenge)?.State;
                AuthenticationData authenticationData;
                try
                {
                    authenticationData = _coreApi.OnBoardWithOtp(identityProvider, tokenProvider.ClaimsToken, systemInformationProvider.DeviceInfo, otp, state, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                catch (CertificateInvalidException e)
                {
                    if (!e.InvalidCa || !MigrateNextCaCertificate())
                    {
                        throw;
                    }

                    authenticationData = _coreApi.OnBoardWithOtp(identityProvider, tokenProvider.ClaimsToken, systemInformationProvider.DeviceInfo, otp, state, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                // Computed after any CA migration above, so the key is based on the CA now in use.
                var onBoardingCookieKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(certificateProvider.CaCertificate, identityProvider, systemInformationProvider.DeviceInfo);
                // Returning null tells the caller that nothing from this response was applied. The
                // on-boarding cookie is still kept for the next sign-in when a key exists.
                if (isCanceled())
                {
                    // On cancel, only the cookie is kept when a key exists; nothing reaches the
                    // token provider, the device claims are not updated and the provider token is
                    // not discarded.
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the authentication response but storing the on-boarding cookie.");
                    if (onBoardingCookieKey != null)
                    {
                        secureStorage.StoreOnBoardingCookie(onBoardingCookieKey, authenticationData.OnBoardingCookie);
                    }

                    return null;
                }

                Log.Info("Successfully on-boarded with OTP.");
                // A null key is passed on so HandlePostAuthenticationAsync can derive one from the
                // username.
                var postAuthenticationResponse = await HandlePostAuthenticationAsync(authenticationData, onBoardingCookieKey);
                identityProvider.DiscardToken();
                return postAuthenticationResponse;
            }
            catch (HttpException e) when (e is not HttpPreconditionFailedException)
            {
                // The filter on this catch lets HttpPreconditionFailedException propagate
                // unchanged. Only a 401 has its body parsed for a message.
                string message = null;
                if (e.StatusCode == 401)
                {
                    AuthenticationErrorContract error = Serializer.ToObject<AuthenticationErrorContract>(e.Body);
                    // A "Login" failure type means the first sign-in step expired, so the provider
                    // token is dropped and the caller gets OnBoardingLoginException to start over.
                    if (error.FailureType == "Login")
                    {
                        Log.Info("On-boarding OTP authentication has failed because the initial authentication has expired.");
                        identityProvider.DiscardToken();
                        throw new OnBoardingLoginException();
                    }

                    message = error.Message;
                }

                // Only the next otpRequest need to be recreated. When authentication failed with legacy logic otp was accepted.
                if (!string.IsNullOrEmpty((seed as RadiusChallenge)?.State) && e.StatusCode is 401 or 500)
                {
                    // For a RADIUS challenge with a non-empty state, both 401 and 500 ask the
                    // caller to request a new challenge; for example a 401 with a state lands
                    // here, while a 403 continues below.
                    throw new RadiusReinitializeException(e, message);
                }

                Log.Warn($"Request to controller during on-boarding OTP authentication has been rejected." +
                         $" Reason: (HTTP {e.StatusCode}) {e.Message}");

                // Statuses not classed as invalid input are rethrown as the original
                // HttpException; invalid input becomes a user message chosen by seed type (push or
                // FIDO2).
                if (!HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    throw;
                }

                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, true), message);
            }
        }

        /// <summary>
        /// The method is not async, so every exception below is thrown directly to the caller
        /// rather than returned in the Task; success and cancel return an already completed task.
        /// </summary>
        public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");
            if (!_coreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // The info object passed in is changed: its OTP becomes the password for a credential
            // provider, otherwise the literal "push".
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credentialProvider)
                {
                    info.Otp = credentialProvider.Credentials.Password;
                }
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                var claimsToken = _coreApi.GetOtpAuthenticationClaimsToken(tokenProvider.ClaimsToken, info);
                // After a cancel the new token is thrown away and the token provider keeps its old
                // claims token.
                if (isCanceled())
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix} but the OTP was canceled by user, so discarding it.");
                    return Task.CompletedTask;
                }

                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                    tokenProvider.ClaimsToken = claimsToken;
                    return Task.CompletedTask;
                }

                // A null token from the controller is reported as an internal error.
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException ioException)
            {
                Log.Error($"Connection to controller during OTP authentication has failed. Reason: {ioException.Message}");
                throw new ErrorMessageException(ioException.Message);
            }
            catch (HttpException e)
            {
                string message = null;
                if (e.StatusCode == 401)
                {
                    RestErrorContract restErrorContract = Serializer.ToObject<RestErrorContract>(e.Body);
                    message = restErrorContract.Message;
                }

                // Only the next otpRequest need to be recreated. When authentication failed with legacy logic otp was accepted.
                if (info.State != null && e.StatusCode is 401 or 500)
                {
                    throw new RadiusReinitializeException(e, message);
                }

                Log.Error($"Request to controller during OTP authentication has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");

                var isHttpErrorInvalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);

                // Every other HTTP failure becomes a user message; the invalid-input flag picks
                // between the wrong-OTP text and a general failure text.
                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isHttpErrorInvalidInput), message);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn($"Claims token update failed: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Reports failure through the return value and errorMessage instead of throwing for
        /// connection, HTTP and claims token errors; on success the new claims token replaces the
        /// current one.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;
            if (!_coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                var claimsToken = _coreApi.GetEnterPasswordClaimsToken(tokenProvider.ClaimsToken, info);
                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with Password for {info.RemedyProperties.ClaimSuffix}.");
                    tokenProvider.ClaimsToken = claimsToken;
                    return true;
                }

                // A null token falls through to the final return false with an internal error
                // message.
                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during Password authentication has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");

                // Only invalid-input statuses get a specific message, chosen by what was sent: a
                // SAML token wins over signed data, which wins over a password. A 400 with no SAML
                // token and no signed data yields InvalidPassword; any other status keeps
                // InternalError.
                var message = DisplayMessages.InternalError;
                if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        message = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        message = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        message = DisplayMessages.InvalidPassword;
                    }
                }

                errorMessage = new ErrorMessage(message);
            }
            catch (IOException ioException)
            {
                Log.Error($"Connection to controller during Password authentication has failed. Reason: {ioException.Message}");
                errorMessage = new ErrorMessage(ioException.Message);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn($"Claims token update failed: {e.Message}");
                errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
            }

            return false;
        }

        public void AddReason(string claimSuffix, string reason) => deviceClaimsHandler.AddReason(claimSuffix, reason);

        public async Task UploadLogsAsync(string id, string hostname, string zipPath)
        {
            try
            {
                await _coreApi.UploadLogsAsync(tokenProvider.ClaimsToken, zipPath, id, hostname).ConfigureAwait(false);
            }
            finally
            {
                // The zip is deleted in finally, so it is removed whether the upload succeeds or
                // throws.
                System.IO.File.Delete(zipPath);
            }
        }

        void MigrateProfilesCaFingerprints(string nextCaCertificate)
        {
            // Profiles are matched by lowercase SHA-256 thumbprints; if either CA is missing, no
            // profiles are changed.
            string sha256Next = nextCaCertificate?.GetSha256ThumbprintLower();
            string sha256Current = this.certificateProvider.CaCertificate?.GetSha256ThumbprintLower();
            if (sha256Next == null || sha256Current == null)
            {
                return;
            }

            // Arguments are current then next, so profiles pinned to the old CA are moved to the
            // new one.
            this.setup.MigrateProfilesCaFingerprints(sha256Current, sha256Next);
        }

        /// <summary>
        /// Signs the given public key using the current claims token for authorization.
        /// </summary>
        public string SignVpnCertificate(string rsaPublicKey)
        {
            return _coreApi.SignVpnCertificate(tokenProvider.ClaimsToken, rsaPublicKey);
        }

        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            return _coreApi.GetCaCertificate(controllerUrl);
        }

        public string GetNextCaCertificate()
        {
            // Asks the controller for its next CA, authorized by the current claims token.
            return _coreApi.GetNextCaCertificate(tokenProvider.ClaimsToken);
        }

        public void Logout()
        {
            // Only tells the controller; the token provider still holds the claims token
            // afterwards.
            _coreApi.Logout(tokenProvider.ClaimsToken);
        }
    }
}
