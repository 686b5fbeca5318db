/*
 * Runs a client's login against a controller. InitializeController connects to the controller URL,
 * obtains its CA certificate, checks it against the expected fingerprints and looks up the named
 * identity provider. LoginAsync then gets a claims token, entitlement tokens and a VPN
 * certificate, in that order. Errors from the controller API become ErrorMessageException or
 * IOErrorMessageException carrying display messages. Many failure paths first raise the collective
 * failover event, which may end the call with CollectiveFailoverPendingException instead. The
 * controller URL and identity provider fields are shared state: IsOperationValid checks them
 * before later steps, and CleanUp clears them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using DnsClient;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Resources.AuthenticationDisplayStrategy;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// requireCaCertificateInSystemStorage does nothing in this class except get passed to the
/// certificate provider when the CA certificate is retrieved.
/// </summary>
public class ControllerLoginApi(
   IControllerApi controllerApi,
   ICertificateProvider certificateProvider,
   ISecureStorage secureStorage,
   ITokenProvider tokenProvider,
   bool requireCaCertificateInSystemStorage) : IControllerLoginApi, IDisposable
{
    /// <summary>
    /// These fields hold the primary constructor parameters; every member below reads the fields
    /// rather than the parameters.
    /// </summary>
    private IControllerApi _controllerApi = controllerApi;
    private ICertificateProvider _certificateProvider = certificateProvider;
    private ISecureStorage _secureStorage = secureStorage;
    private ITokenProvider _tokenProvider = tokenProvider;
    private bool _requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;

    /// <summary>
    /// Set by SetNewController and cleared by CleanUp; while it is null, IsOperationValid throws
    /// InvalidOperationException.
    /// </summary>
    private ControllerUrl? _controllerUrl;
    /// <summary>
    /// Set by InitializeController after a successful lookup and replaced by LoginAsync with the
    /// provider from its LoginData; the checkAll validation requires it.
    /// </summary>
    private IdentityProvider? _identityProvider;
    /// <summary>
    /// Serves as the DnsClient query timeout on desktop and as the cancellation delay for the
    /// system resolver on mobile.
    /// </summary>
    private readonly TimeSpan _dnsResponseTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Handlers return whether a collective failover has been started; TriggerFailoverAsync turns a
    /// true result into an exception.
    /// </summary>
    public event Func<Task<bool>>? OnCollectiveFailoverTriggeredAsync;

    /// <summary>
    /// Called from catch blocks before they throw their own error. If InvokeAsync reports true,
    /// CollectiveFailoverPendingException replaces the caller's error. Otherwise it returns
    /// normally, and the caller's own throw follows.
    /// </summary>
    private async Task TriggerFailoverAsync()
    {
        if (await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false))
        {
            throw new CollectiveFailoverPendingException();
        }
    }

    /// <summary>
    /// Drops the claims token, the authorization data and the certificate provider's login tokens.
    /// This ensures a login that fails partway leaves none of them behind.
    /// </summary>
    private void CleanLoginTokens()
    {
        _tokenProvider.ClaimsToken = null;
        _tokenProvider.AuthorizationData = null;
        _certificateProvider.CleanLoginTokens();
    }

    /// <summary>
    /// Returns nothing and signals failure only by throwing. The default call needs only the
    /// controller URL. Passing checkAll also requires an identity provider, which is what the
    /// entitlement and VPN steps use.
    /// </summary>
    private void IsOperationValid(bool checkAll = false)
   {
        if (_controllerUrl is null)
        {
            Log.Error("Login called without Controller URL.");
            throw new InvalidOperationException();
        }

        if (!checkAll)
        {
            return;
        }

        if (_identityProvider is null)
        {
            Log.Error("Login called without Identity Provider.");
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// True only when all three parts are present: URL, identity provider and an initialized API.
    /// </summary>
    public bool IsControllerInitialized()
   {
        return _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;
    }

    /// <summary>
    /// SetNewController must run first, because it connects to the controller and supplies the
    /// certificate. The fingerprint check runs only when a new certificate came back. If none did,
    /// the API was initialized with the provider's existing CaCertificate or the migrated next CA,
    /// and no check takes place. _controllerUrl stays set even when this method throws.
    /// </summary>
    public void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string nextCaFingerprint,
       out IdentityProvider identityProvider, out string? newCertificate, out string? newCertificateFingerprint)
   {
        // The out parameter has to be assigned on every path; it remains null unless a fingerprint
        // matches.
        newCertificateFingerprint = null;
        SetNewController(controllerUrl, out newCertificate);

        if (!string.IsNullOrEmpty(newCertificate))
        {
            if (string.IsNullOrEmpty(caFingerprint))
            {
                Log.Warn(
                     "No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }

            // Produces a lowercase SHA-256 thumbprint, although CheckFingerprints compares without
            // regard to case anyway.
            string ca = CertificateExtensions.GetSha256ThumbprintLower(newCertificate);
            // When the controller's CA matches nextCaFingerprint rather than caFingerprint,
            // newCertificateFingerprint comes back as the next fingerprint. The caller can then
            // see that the rotated CA was accepted.
            if (!CheckFingerprints(ca, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
            {
                // CheckFingerprints assigns nextCaFingerprint even when it returns false, so the
                // value is reset here before throwing.
                newCertificateFingerprint = null;
                Log.Warn("CA fingerprint does not match the one from the URL. " + 
                    $"URL: {caFingerprint}, Controller: {ca}\n" +
                    "Full Certificate: " + newCertificate);
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }

            Log.Info("CA fingerprint verified.");
        }

        // _identityProvider is assigned only after the lookup succeeds; if the lookup throws, the
        // previous value stays.
        identityProvider = FetchIdentityProvider(identityProviderName);
        Log.Info("Identity Provider " + identityProviderName + " found.");
        _identityProvider = identityProvider;
    }

    /// <summary>
    /// Compares case-insensitively, trying the current fingerprint before the next one. Example:
    /// controller "ab12" and caFingerprint "AB12" give true with "AB12". Controller "cd34",
    /// caFingerprint "AB12" and next "CD34" give true with "CD34". A null or empty next fingerprint
    /// never matches.
    /// </summary>
    private static bool CheckFingerprints(string caFingerprintOnController,
        string caFingerprint,
        string nextCaFingerprint,
        out string matchingFingerprint)
    {
        if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
        {
            matchingFingerprint = caFingerprint;
            return true;
        }

        matchingFingerprint = nextCaFingerprint;
        return !string.IsNullOrEmpty(nextCaFingerprint) && caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Records the URL before any network call. It then retrieves the CA certificate and
    /// initializes the API with it, falling back to the provider's stored CaCertificate when no new
    /// certificate is returned.
    /// </summary>
    private void SetNewController(ControllerUrl controllerUrl, out string? newCertificate)
   {
        _controllerUrl = controllerUrl;

        Log.Debug($"HostInfo '{controllerUrl}'");

        try
        {
            newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi, _secureStorage, _requireCaCertificateInSystemStorage);
            try
            {
                _controllerApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
            }
            catch (CertificateInvalidException e)
            {
                newCertificate = null;
                if (!e.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
            }
        }
        catch (ApiVersionIncompatibleException e)
        {
            newCertificate = null;
            Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
        }
        catch (HttpException e)
        {
            // Example: HTTP 404 gives NotAController, while 503 gives InternalError.
            if (e.StatusCode < 500)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {e.StatusCode}.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (IOException e)
        {
            Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
            throw new IOErrorMessageException(e.Message);
        }
    }

    /// <summary>
    /// Translates a missing provider into InvalidIdentityProvider and HTTP errors into display
    /// messages. Other exception types pass through unchanged to InitializeController's caller.
    /// </summary>
    private IdentityProvider FetchIdentityProvider(string identityProviderName)
    {
        try
        {
            // The null-forgiving operator only silences the compiler; the null check below still
            // handles a missing provider.
            ProviderNameObject identityProvider = _controllerApi.FetchIdentityProviderByName(identityProviderName)!;

            if (identityProvider is null)
            {
                Log.Info("Identity Provider " + identityProviderName + " could not be found.");
                throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
            }

            return IdentityProvider.CreateDefaultProviderFromContract(identityProvider);
        }
        catch (HttpException e)
        {
            if (e.StatusCode < 500)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// Needs only the controller URL, because the identity provider is taken from loginData here.
    /// Every handler clears the login tokens before rethrowing or converting the error. A
    /// CollectiveFailoverPendingException raised inside a step is rethrown unchanged, so the
    /// failover stays visible to the caller.
    /// </summary>
    public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
   {
        IsOperationValid();
        _identityProvider = loginData.IdentityProvider;
        Log.Info("Logging in using '" + _identityProvider.Name + "'.");
        try
        {
            await LoginControllerAsync(loginData, displayMessages).ConfigureAwait(false);

            await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
            await UpdateVpnTokenAsync().ConfigureAwait(false);

            Log.Debug("Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("Login aborted due to collective failover during token retrieval.");
            CleanLoginTokens();
            throw;
        }
        catch (ErrorMessageException)
        {
            Log.Debug("Failed to login.");
            CleanLoginTokens();
            throw;
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (OnBoardingOtpException)
        {
            Log.Info("Two factor authentication required for on-boarding.");
            CleanLoginTokens();
            throw;
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
            CleanLoginTokens();
            throw new ErrorMessageException(e.Message);
        }
    }

    /// <summary>
    /// Requires both the URL and the identity provider. It validates the code against the
    /// on-boarding seed stored in loginData, then runs the same entitlement and VPN steps as
    /// LoginAsync. Most failures raise the failover event before being converted.
    /// </summary>
    public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
   {
        IsOperationValid(true);

        try
        {
            // A null response is allowed here; it simply means no password warning is recorded.
            PostAuthenticationResponse? response = await _controllerApi.ValidateOnBoardingOtpAsync(_identityProvider!,
                                                                                       loginData.OnBoardingOtpSeed!,
                                                                                       otp,
                                                                                       isCanceled).ConfigureAwait(false);

            AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);

            await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
            await UpdateVpnTokenAsync().ConfigureAwait(false);

            Log.Debug("Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            // SAML logins get the raw NoEntitlementException; all other providers get the
            // NoEntitlementToken message.
            if (loginData.IdentityProvider is SamlProvider)
            {
                throw;
            }

            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
            // If a failover starts, CollectiveFailoverPendingException is thrown here, and the
            // ErrorMessageException below is never reached.
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(e.Message);
        }
        catch (IOException e)
        {
            Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " + e.Message);
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(e.Message);
        }
        catch (HttpException)
        {
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (ArgumentException e)
        {
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// Calls the synchronous fetch and does not call IsOperationValid. When the CA is rejected and
    /// migration to the next CA succeeds, the fetch is retried once. An exception from that retry
    /// leaves the method unmapped, because sibling catch blocks do not handle exceptions thrown
    /// inside a catch.
    /// </summary>
    public async Task<ProviderNameObject?> GetProviderDetailsAsync(string providerName)
    {
        try
        {
            Log.Info("Fetching provider details for '" + providerName + "'.");
            return _controllerApi.FetchIdentityProviderByName(providerName);
        }
        catch (CertificateInvalidException e)
        {
            if (!e.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
            {
                throw new IOErrorMessageException(e.Message);
            }

            return _controllerApi.FetchIdentityProviderByName(providerName);
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// Clears the certificate provider's login tokens before asking for a new claims token. A null
    /// response is turned into ArgumentNullException. That is an ArgumentException, so the handler
    /// below catches it, raises failover and shows PleaseContactYourAdministrator with the message.
    /// </summary>
    private async Task LoginControllerAsync([NotNull] LoginData loginData,
       AuthenticationDisplayMessages authenticationDisplayMessage)
   {
        Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);
        _certificateProvider.CleanLoginTokens();
        try
        {
            PostAuthenticationResponse response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false) ?? throw new ArgumentNullException("response");

            AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
        }
        catch (CertificateInvalidException e)
        {
            // The retry after a successful CA migration runs inside this handler, so its failures
            // reach LoginAsync without being mapped by the handlers below.
            if (!e.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
            {
                throw;
            }

            PostAuthenticationResponse? response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
            AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
        }
        catch (HttpSeeOtherException)
        {
            // Rethrown unchanged, so the caller receives the redirect exception itself and not an
            // InternalError.
            throw;
        }
        catch (HttpNotAcceptableException e)
        {
            // HTTP 406 is reported as an API version mismatch; LoginAsync converts that into
            // ApiIncompatibleError after clearing tokens.
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpUnauthorizedException)
        {
            Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
            // Discards the token of the provider that LoginAsync just took from loginData, so the
            // next attempt has to authenticate again. No failover is raised for a plain
            // authentication failure.
            _identityProvider!.DiscardToken();
            throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
        }
        catch (HttpPreconditionFailedException e)
        {
            // The response body tells apart two cases. OtpRequired means a one-time password is
            // needed, and the message and username travel in OnBoardingOtpException. Any other
            // precondition failure becomes OnBoardingFailedError.
            OnBoardingRestErrorContract? onBoardingRestErrorContract = e.Body.ToObject<OnBoardingRestErrorContract>();

            if (onBoardingRestErrorContract!.OtpRequired) // 2 factor authentication was enabled for the user
            {
                throw new OnBoardingOtpException
                {
                    OtpMessage = onBoardingRestErrorContract.OtpMessage,
                    Username = onBoardingRestErrorContract.Username
                };
            }

            Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. {onBoardingRestErrorContract.Message}");
            throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (System.Security.Cryptography.CryptographicException e)
        {
            // Cryptographic errors are shown with their own message and do not raise failover.
            throw new ErrorMessageException(e.Message);
        }
        catch (ArgumentException e)
        {
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// Adds a consumable only when the controller sent a password warning.
    /// </summary>
    private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, PasswordWarningContract? passwordWarning)
    {
        if (passwordWarning != null)
        {
            loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
        }
    }

    /// <summary>
    /// Needs both the URL and the identity provider. An empty token list raises
    /// NoEntitlementException. None of the handlers below catch that type, so it reaches the
    /// caller. HttpLicenseException is caught before the general HttpException so its status code
    /// travels with LicenseError.
    /// </summary>
    private async Task RetrieveEntitlementTokenAsync(LoginData loginData)
   {
        IsOperationValid(true);
        try
        {
            Log.Info("Getting entitlement tokens for the first time.");
            AuthorizationData data = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);

            if (data.Tokens.Count > 0)
            {
                Log.Debug("Successfully retrieved entitlement token(s) during login.");
                UpdateLoginData(loginData, data);
                return;
            }

            Log.Info("No entitlement token could be retrieved during login.");
            throw new NoEntitlementException();
        }
        catch (IOException e)
        {
            Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                $" Reason: {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpLicenseException e)
        {
            Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.LicenseError, e.StatusCode);
        }
        catch (HttpException e)
        {
            Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(e.Message);
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
        catch (InvalidClaimsTokenException e)
        {
            // A rejected claims token is reported without raising failover, unlike the connection
            // and HTTP errors above.
            Log.Warn($"Claims token update failed: {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
        }
    }

    /// <summary>
    /// The message of the day is tied to the host from loginData.ControllerUrl, not from
    /// _controllerUrl. ForceKeepMeSignedIn is overwritten on every call, and becomes null when the
    /// controller sent no client settings.
    /// </summary>
    private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
    {
        if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
        {
            loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl!.Url.Host, authorizationData.MessageOfTheDay));
        }

        loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
    }

    /// <summary>
    /// Needs both the URL and the identity provider. When UpdateVpnCertificate returns false, the
    /// method throws LoginFailed. That exception is not caught by the IOException or HttpException
    /// handlers here.
    /// </summary>
    private async Task UpdateVpnTokenAsync()
    {
        IsOperationValid(true);
        try
        {
            Log.Info("Updating vpn certificate.");

            if (_controllerApi.UpdateVpnCertificate())
            {
                Log.Debug("Successfully retrieved vpn certificate during login.");
                return;
            }

            Log.Info("Vpn certificate could not be retrieved during login.");
            throw new ErrorMessageException(DisplayMessages.LoginFailed);
        }
        catch (IOException e)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                $" Reason: {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpException e)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(e.Message);
        }
    }

    /// <summary>
    /// Uses the current identity provider without calling IsOperationValid.
    /// </summary>
    public IOtpSeed? InitializeOnBoardingOtpSeed()
    {
        return _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider!);
    }

    /// <summary>
    /// Android and iOS take the system resolver path; every other platform uses DnsClient.
    /// </summary>
    private static bool IsMobile => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

    /// <summary>
    /// Sends one uncached A-record query for the controller host with a two-second timeout. Getting
    /// any response back counts as responsive, and the records are not examined. Every exception
    /// yields false, including the NullReferenceException thrown when no controller URL is set.
    /// </summary>
    public async Task<bool> IsDnsResponsive()
    {
        if (IsMobile)
        {
            return await HandleMobileIsDnsResponsive();
        }

        try
        {
            LookupClient lookupClient = new();
            DnsQuestion question = new(_controllerUrl!.Url.Host, QueryType.A, QueryClass.IN);
            DnsQueryAndServerOptions options = new()
            {
                UseCache = false,
                Timeout = _dnsResponseTimeout
            };

            await lookupClient.QueryAsync(question, options);
            return true;
        }
        catch (Exception e)
        {
            Log.Debug("DNS lookup failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns false without a lookup when there is no host. Otherwise it asks the system resolver,
    /// cancels it after the timeout, and reports true only if at least one address comes back.
    /// </summary>
    private async Task<bool> HandleMobileIsDnsResponsive()
    {
        string? host = _controllerUrl?.Url?.Host;
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        try
        {
            // Dns.GetHostAddressesAsync is supported on Android and IOS
            using CancellationTokenSource cts = new CancellationTokenSource(_dnsResponseTimeout);
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
            return addresses != null && addresses.Length > 0;
        }
        catch (Exception e)
        {
            Log.Debug("DNS resolution failed for host '" + host + "': " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Clears tokens and shared state before cleaning up the API. Afterwards
    /// IsControllerInitialized returns false, and the login methods throw InvalidOperationException
    /// until InitializeController runs again.
    /// </summary>
    public void CleanUp()
    {
        CleanLoginTokens();
        _controllerUrl = null;
        _identityProvider = null;
        _controllerApi.CleanUp();
    }

    /// <summary>
    /// Dispose performs the same cleanup as CleanUp.
    /// </summary>
    public void Dispose()
    {
        CleanUp();
    }
}
