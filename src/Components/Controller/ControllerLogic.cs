/*
 * Drives periodic work against the controller. ProcessAsync runs a pass only when the controller
 * retry timer allows it, and turns each failure into one of four outcomes: a log entry, a switch
 * to the next CA certificate, an ApiVersionIncompatibleException, or the collective failover
 * event. The private token update status works as a state machine. The Should... predicates read
 * it together with the API's initialization and the token provider's state to decide which step is
 * due, and callbacks from user action consumables move it forward through the MFA and renewal
 * flows. DisposeAsync unsubscribes from the token provider and attempts a bounded logout.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    public partial class ControllerLogic
    {
        public event Ui.LogoutDelegate OnLogout;
        public event Ui.RefreshSelectedProfileDelegate OnRefreshSelectedProfile;
        /// <summary>
        /// Raised when the connection to the controller fails with an IOException, and when OTP
        /// generation times out during the MFA flow; the bool result is not used in either case.
        /// </summary>
        public event Func<Task<bool>> OnCollectiveFailoverTriggeredAsync;

        private readonly Types.ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        private ProviderHandler _providerHandler;
        /// <summary>
        /// Starts as NoUpdate, the enum's first member. It is changed by UpdateOrRenewClaimsToken,
        /// the MFA handlers, HandleNewClaimsTokenAsync and the token renewal callback.
        /// </summary>
        private TokenUpdateStatus _tokenUpdateStatus;
        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly RetryTimer _controllerRetryTimer;
        private readonly RetryTimer _updateDeviceClaimsRetryTimer;
        /// <summary>
        /// Starts true and is set back to true each time a new claims token arrives;
        /// ShouldCheckNextCaCertificate only reports true while it is set.
        /// </summary>
        private bool _checkNextCaCertificate = true;
        private readonly ControllerApi _controllerApi;
        private readonly ISiteStatusProvider _siteStatusProvider;

        public ControllerLogic(Types.ControllerUrl controllerUrl, IdentityProvider identityProvider, ControllerApi controllerApi,
            UserActionLifeCycleLogic userActionLifeCycleLogic, ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
            ISiteStatusProvider siteStatusProvider, int updateDeviceClaimsFrequencySeconds)
        {
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _siteStatusProvider = siteStatusProvider;
            _userActionLifeCycleLogic = userActionLifeCycleLogic;
            _tokenProvider = tokenProvider;
            // Both token validities are marked valid at construction, so the claims-based
            // predicates pass until the token provider reports otherwise.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
            // Paired with the unsubscribe at the start of DisposeAsync, so a disposed instance
            // stops receiving send-logs requests.
            _tokenProvider.OnSendLogs += HandleSendLogs;

            _controllerRetryTimer = new RetryTimerIncreasing(1, 60, RetryTimer.Behavior.Inactive);
            _updateDeviceClaimsRetryTimer = new RetryTimer(updateDeviceClaimsFrequencySeconds, RetryTimer.Behavior.Normal);
            _certificateProvider = certificateProvider;
        }

        public async Task DisposeAsync()
        {
            _tokenProvider.OnSendLogs -= HandleSendLogs;
            try
            {
                Log.Info("Logging out from controller.");
                // Logout runs on the thread pool and the wait is capped at 3 seconds. WaitAsync
                // throws TimeoutException when the cap is reached but does not cancel the logout
                // task itself.
                await Task.Run(() => _controllerApi.Logout()).WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                Log.Debug("Logout successful.");
            }
            catch (TimeoutException)
            {
                Log.Info("Logout timed out after 3 seconds.");
            }
            catch (Exception exception)
            {
                Log.Info($"Logout failed. Reason: {exception.Message}");
            }

            Log.Debug("Cleaning up controller API.");
            // Runs whether logout succeeded, failed or timed out, because every exception from the
            // logout attempt is caught above.
            _controllerApi.CleanUp();
        }

        public void ResetRetryTimer()
        {
            Log.Info("Network should be back up. Let's reset the controller retry timer.");
            // Called from outside when connectivity returns, so the next ProcessAsync call is not
            // held back by a backoff built up from earlier failures.
            _controllerRetryTimer.Reset();
        }

        public async Task ProcessAsync(Time currentTime)
        {
            // Between timeouts the whole pass is skipped, which limits how often the controller is
            // contacted.
            if (!_controllerRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // The timer is restarted before the pass, so any failure caught below leaves it
                // running and delays the next attempt; only a pass that completes reaches the
                // Reset that follows.
                _controllerRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                await InternalProcessAsync(currentTime);
                _controllerRetryTimer.Reset();
            }
            catch (CertificateInvalidException exception) when (exception.InvalidCa)
            {
                // Two-step CA fallback. The first invalid-CA failure sets NextCaCert so the next
                // pass tries the next CA certificate. If that pass fails the same way while
                // NextCaCert is still set, the flag goes back to NoUpdate and the current
                // certificate is kept.
                if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
                {
                    // At this point, certification is already out of sync with the controller.
                    // Let's give up to avoid potential infinite loop and assume the current certification is the right answer.
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {exception.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                    return;
                }

                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {exception.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
            }
            catch (HttpNotAcceptableException exception)
            {
                // An HTTP 406 response is the only handled failure that leaves ProcessAsync: it is
                // rethrown as ApiVersionIncompatibleException with the original exception as the
                // inner exception.
                throw new ApiVersionIncompatibleException(exception.Message, exception);
            }
            catch (IOErrorMessageException exception)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {exception.Message}");
            }
            catch (HttpInternalServerError exception)
            {
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {exception.Message}");
            }
            catch (HttpException exception)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {exception.Message}");
            }
            catch (IOException exception)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {exception.Message}");
                // Only a connection-level IOException triggers failover; the HTTP rejections and
                // JSON errors above are just logged and retried on the next timer timeout.
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            }
            catch (FormatException exception)
            {
                Log.Error($"JSON parsing error. {exception}");
            }
        }

        private void InitializeProviderHandler()
        {
            // The handler is created at most once and then reused on later calls.
            if (_providerHandler == null)
            {
                _providerHandler = _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider, false);
            }
        }

        private void UpdateOrRenewClaimsToken()
        {
            // Picks StartTokenRenewal when the identity provider requires a UI action, and
            // UpdateClaimsToken otherwise.
            _tokenUpdateStatus = _identityProvider.RequireUiAction ? TokenUpdateStatus.StartTokenRenewal : TokenUpdateStatus.UpdateClaimsToken;
        }

        private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
        {
            Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");
            // While the status is WaitingForMfa, TokenRenewalOngoingOrWaitingForMfa returns true,
            // which holds back VPN certificate updates.
            _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;

            await _userActionLifeCycleLogic.TokenRenewalResultAsync(null).ConfigureAwait(false);

            // The MFA consumable carries four callbacks. On completion it stores the new claims
            // and moves the status to UpdateEntitlement; on expiry it returns to
            // UpdateClaimsToken; on timeout it logs out with an InternalError message and code 0;
            // on an OTP generation timeout it raises the failover event.
            Func<PostAuthenticationResponse, Task> renewalMfaConsumableFinishedFunction = HandleNewClaimsTokenAsync;
            Action renewalMfaExpiredAction = HandleAuthenticationForMfaExpired;
            // The null-conditional invoke means a timeout with no logout subscriber does nothing.
            Action renewalMfaTimeoutAction = () => OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InternalError, 0));
            Func<Task> renewalMfaConsumableOtpGeneratingTimeoutAction = async () => await AsyncEvent.InvokeAsync<bool>(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            var renewalMfaConsumable = new Types.RenewalMfaConsumable(onBoardingRestErrorContract.OtpMessage, renewalMfaConsumableFinishedFunction,
                renewalMfaExpiredAction, renewalMfaTimeoutAction, renewalMfaConsumableOtpGeneratingTimeoutAction);

            await _userActionLifeCycleLogic.ConsumeAsync(renewalMfaConsumable);
        }

        private void HandleAuthenticationForMfaExpired()
        {
            // At this point we need a new claims token request after new authentication is completed
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }

        private async Task HandleNewClaimsTokenAsync(PostAuthenticationResponse authResponse)
        {
            // Without a password warning, pending PasswordExpirationAction requests are removed;
            // with one, the warning's message and expiry are passed on as a consumable.
            if (authResponse.PasswordWarning == null)
            {
                await _userActionLifeCycleLogic.RemoveRequestsAsync(typeof(PasswordExpirationAction)).ConfigureAwait(false);
            }
            else
            {
                await _userActionLifeCycleLogic.ConsumeAsync(new PasswordWarningConsumable(authResponse.PasswordWarning.Message, authResponse.PasswordWarning.Expires)).ConfigureAwait(false);
            }

            // Update entitlement tokens as soon as possible after claims are received
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            // Every new claims token re-enables the next CA certificate check.
            _checkNextCaCertificate = true;
        }

        private bool ShouldInitialize()
        {
            // Initialization is due only once: the API is not yet initialized and both the
            // controller URL and a CA certificate are available.
            return !_controllerApi.IsInitialized && _controllerUrl != null && _certificateProvider.CaCertificate != null;
        }

        private bool ShouldRefreshClaimsToken()
        {
            // Whatever the status is, no claims refresh happens until the API is initialized and
            // an identity provider is set.
            if (!_controllerApi.IsInitialized || _identityProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken()
        {
            // Uses the same guard as ShouldRefreshClaimsToken but matches UpdateClaimsToken
            // instead of RefreshClaimsToken.
            if (!_controllerApi.IsInitialized || _identityProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        private bool ShouldUpdateEntitlementToken()
        {
            // Entitlements are only fetched with a valid claims token, so an expired or invalid
            // token leaves the status at UpdateEntitlement until that changes.
            return _controllerApi.IsInitialized && _tokenProvider.ClaimsTokenValidity == TokenValidity.Valid && _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        private bool TokenRenewalOngoingOrWaitingForMfa()
        {
            return _tokenUpdateStatus == TokenUpdateStatus.TokenRenewalOngoing || _tokenUpdateStatus == TokenUpdateStatus.WaitingForMfa;
        }

        private bool ShouldUpdateVpnCertificate()
        {
            // Due when there is no VPN certificate or a VPN certificate update is forced. A claims
            // token must also be present and not expired, and neither a token renewal nor an MFA
            // wait may be in progress.
            return _controllerApi.IsInitialized
                && (_certificateProvider.VpnCertificate == null || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert)
                && _tokenProvider.ClaimsToken != null
                && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired
                && !TokenRenewalOngoingOrWaitingForMfa();
        }

        private bool ShouldCheckNextCaCertificate()
        {
            return _controllerApi.IsInitialized && _tokenProvider.ClaimsToken != null && _checkNextCaCertificate;
        }

        private bool ShouldUpdateDeviceClaims(Time time)
        {
            // Device claims are pushed only while the site is not suspended, the claims token is
            // not expired and the device claims timer has timed out.
            return !_siteStatusProvider.Suspended && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired && _updateDeviceClaimsRetryTimer.HasTimedOut(time);
        }

        public void ForceDeviceClaimUpdate()
        {
            // Changes only the timer's behaviour; no request is sent here, and the effect depends
            // on how the timer treats Inactive.
            _updateDeviceClaimsRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
        }

        private async Task InitiateTokenRenewalAsync()
        {
            // The status is set to TokenRenewalOngoing before the consumable is queued; the
            // consumable's callback later moves it to UpdateClaimsToken so the claims are fetched
            // again.
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
            await _userActionLifeCycleLogic.ConsumeAsync(new TokenRenewalConsumable(() => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
        }

        /// <summary>
        /// Because NoUpdate is the first member, it is the status of a freshly constructed
        /// instance.
        /// </summary>
        private enum TokenUpdateStatus
        {
            // Nothing to be done.
            NoUpdate,

            // Claims is renewed. Next: update entitlements.
            UpdateEntitlement,

            // Next: update claims.
            UpdateClaimsToken,

            // Claims token renewal that requires UI action is about to start.
            StartTokenRenewal,

            // Token renewal is ongoing.
            TokenRenewalOngoing,

            // Something caused claims to expire. Next: update claims.
            RefreshClaimsToken,

            // Claims token renewal is waiting for MFA response.
            WaitingForMfa,
        }
    }
}
