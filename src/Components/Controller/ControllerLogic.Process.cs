/*
 * Runs one step-by-step pass of a controller session. Each check depends on the ones before it:
 * the API must be connected before the CA or token work, and _tokenUpdateStatus carries the
 * pending token step across passes. FollowTokenValidity chooses that step when nothing is pending.
 * The refresh, update and entitlement methods advance it, or fall back to UpdateOrRenewClaimsToken
 * when the controller refuses the claims token. Exceptions not caught here leave the pass with the
 * status unchanged.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

public partial class ControllerLogic
{
    /// <summary>
    /// One pass: the API and the CA first, then the claims token (refreshed while it is still
    /// valid and the provider needs no user, otherwise updated, with the user's renewal when the
    /// provider needs one), then the device claims, the entitlement tokens and the VPN
    /// certificate.
    /// </summary>
    private async Task InternalProcessAsync(Time currentTime)
    {
        // A fallback session hands over to its group's primary when the user accepted that.
        if (OnRefreshSelectedProfile?.Invoke() == true)
        {
            // Nothing else runs in this pass after the hand-over.
            return;
        }

        if (ShouldInitialize())
        {
            // Connects with the CA that the certificate provider holds. This comes before the CA
            // migration and token steps, which call the API.
            _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
        }

        if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
        {
            // Switches the API to the next CA. Its bool result is not used here.
            _controllerApi.MigrateNextCaCertificate();
        }

        if (ShouldCheckNextCaCertificate())
        {
            _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
            // Cleared only after retrieval returns. RefreshClaimsToken sets the flag again after
            // each successful refresh.
            _checkNextCaCertificate = false;
        }

        if (_tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
        {
            // Validity is consulted only when no step is pending, so a step already in progress is
            // not overridden. It runs before the checks below, so a status set here can be acted
            // on in the same pass.
            FollowTokenValidity();
        }

        if (ShouldRefreshClaimsToken())
        {
            RefreshClaimsToken();
        }

        if (ShouldUpdateClaimsToken())
        {
            await UpdateClaimsTokenAsync().ConfigureAwait(false);
        }

        if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
        {
            InitializeProviderHandler();
            await InitiateTokenRenewalAsync().ConfigureAwait(false);
        }

        if (ShouldUpdateDeviceClaims(currentTime))
        {
            // The timer restarts before the update is awaited, so even an update that throws is
            // paced by it.
            _updateDeviceClaimsRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
            await _controllerApi.StartScheduledDeviceClaimUpdateAsync().ConfigureAwait(false);
        }

        if (ShouldUpdateEntitlementToken())
        {
            await UpdateEntitlementTokensAsync().ConfigureAwait(false);
        }

        if (ShouldUpdateVpnCertificate())
        {
            _controllerApi.UpdateVpnCertificate();
        }
    }

    private void FollowTokenValidity()
    {
        switch (_tokenProvider.ClaimsTokenValidity)
        {
            case TokenValidity.Expiring:
                // An expiring token is renewed through the user when the provider needs UI action,
                // and silently refreshed otherwise.
                _tokenUpdateStatus = _identityProvider.RequireUiAction ? TokenUpdateStatus.StartTokenRenewal : TokenUpdateStatus.RefreshClaimsToken;
                break;
            case TokenValidity.Expired:
                UpdateOrRenewClaimsToken();
                break;
            default:
                // A valid claims token still leads to an entitlement update when the entitlement
                // tokens are not valid. Otherwise the status stays as it was.
                if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                }

                break;
        }
    }

    /// <summary>
    /// A claims token the controller no longer takes (revoked, or expired meanwhile) is
    /// replaced by a new authentication.
    /// </summary>
    private void RefreshClaimsToken()
    {
        Log.Info($"Refreshing the claims token at '{_controllerUrl}'.");
        try
        {
            _tokenProvider.ClaimsToken = _controllerApi.RefreshClaimsToken();
        }
        catch (HttpUnauthorizedException exception)
        {
            Log.Info($"The claims token was not refreshed: {exception.Message}");
            // Marked Expired first so UpdateOrRenewClaimsToken handles it as expired. The return
            // skips the success steps below.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
            UpdateOrRenewClaimsToken();
            return;
        }

        // After a refresh, entitlements are fetched next, and the next CA is checked with the new
        // token.
        _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        _checkNextCaCertificate = true;
    }

    private async Task UpdateClaimsTokenAsync()
    {
        PostAuthenticationResponse response;
        try
        {
            // Only the four exception types below are handled. Any other exception leaves the pass
            // with the status unchanged.
            response = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider).ConfigureAwait(false);
        }
        catch (HttpPreconditionFailedException exception) when (exception.Body.ToObject<OnBoardingRestErrorContract>() is { OtpRequired: true } contract)
        {
            // Only a precondition failure whose body parses with OtpRequired set is caught. Other
            // precondition failures propagate.
            await HandleLoginMfaAsync(contract).ConfigureAwait(false);
            return;
        }
        catch (HttpSeeOtherException exception)
        {
            Log.Info("Sending the external identity provider's sign-in link for the renewal to the UI.");
            InitializeProviderHandler();
            // The Location from the response body goes to the UI. StartTokenRenewal keeps renewal
            // as the pending step.
            _providerHandler.SendSamlLink(SeeOtherRestErrorContract.FromBody(exception.Body).Location);
            _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
            return;
        }
        catch (HttpUnauthorizedException exception)
        {
            Log.Warn($"Authentication at '{_controllerUrl}' for a new claims token has failed: {exception.Message}");
            // The provider's cached token is discarded so the retried renewal starts fresh. The
            // message depends on whether the provider is SAML.
            _identityProvider.DiscardToken();
            await _userActionLifeCycleLogic.TokenRenewalResultAsync(
                new ErrorMessage(_identityProvider is SamlProvider ? DisplayMessages.SamlFailed : DisplayMessages.InvalidPassword)).ConfigureAwait(false);
            _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
            return;
        }
        catch (System.Security.Cryptography.CryptographicException exception)
        {
            Log.Warn($"Signing for a new claims token has failed: {exception.Message}");
            _identityProvider.DiscardToken();
            // The cryptographic exception's own message is shown to the user.
            await _userActionLifeCycleLogic.TokenRenewalResultAsync(new ErrorMessage(exception.Message)).ConfigureAwait(false);
            _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
            return;
        }

        // A null error reports a successful renewal before the response is handled.
        await _userActionLifeCycleLogic.TokenRenewalResultAsync(null).ConfigureAwait(false);
        await HandleNewClaimsTokenAsync(response).ConfigureAwait(false);
    }

    /// <summary>
    /// No entitlement tokens counts as a rejected request, so the retry timer paces the next try.
    /// A claims token the controller no longer takes is replaced first.
    /// </summary>
    private async Task UpdateEntitlementTokensAsync()
    {
        try
        {
            if ((await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false)).Tokens.Count == 0)
            {
                // This exception is not caught here, so the status stays UpdateEntitlement and a
                // later pass tries again. For example, zero tokens throws, while two tokens reach
                // NoUpdate.
                throw new IOErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
        }
        catch (HttpUnauthorizedException exception)
        {
            Log.Info($"The claims token was refused for entitlement tokens: {exception.Message}");
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
            UpdateOrRenewClaimsToken();
            return;
        }

        _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
    }
}
