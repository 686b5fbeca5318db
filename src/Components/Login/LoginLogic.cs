/*
 * ProcessAsync is polled with the logout error and the time, and it moves through phases told
 * apart by its fields. A null login action means controller initialization is still running; a
 * non-null _loginTask means a sign-in runs in the background; a non-null _mfaAction means a second
 * factor awaits its answer; otherwise the login action may be auto-answered, and it is started
 * once submitted. Controller sign-ins run through Task.Run and are awaited only after IsCompleted,
 * in FinishLoginAsync. Cancellation arrives through the actions' OnProcessingDone event, and
 * FinishLoginAsync judges it once the task has ended.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Resources.AuthenticationDisplayStrategy;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Fido2;
using Shared.Http.Exceptions;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// The sign-in flow of one session. It first asks the controller for the profile's identity
/// provider (checking the CA on the way), then shows the login action for it, and once the UI
/// submits it, signs in to the controller. The controller calls run in the background; a failure
/// goes to the login action as its error message. With auto sign-in on, the remembered
/// credentials are submitted without asking (with auto SAML on, the external sign-in starts). A
/// user whose sign-in on this device needs a second factor gets its action next, for the seed of
/// the controller's on-boarding OTP; going back from it, or its first step expiring, returns to
/// the password. An external provider's first answer is its sign-in link, sent to the UI; the
/// callback's token submits the action again. A certificate is asked for its PIN before signing in
/// when its key needs one and none is cached. Once signed in, the profile holds the controller's
/// provider. Run as a service, the client answers the login action (and a second factor's, which
/// it refuses) itself with the configurator's credentials.
/// </summary>
public class LoginLogic : IAsyncDisposable
{
    private readonly LoginData _loginData;
    private readonly Func<bool> _shouldAutoLogin;
    private readonly string _caFingerprint;
    private readonly ActionCenter _actionCenter;
    private readonly IControllerLoginApi _controllerLoginApi;
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;
    private readonly FileCertificateStore _certificateStore;
    private readonly IConfiguratorManager _configuratorManager;
    private readonly Profile _profile;
    private AuthenticationLoginAction _loginAction;
    private LoginMfaAction _mfaAction;
    /// <summary>
    /// Only the first logout error passed to ProcessAsync is kept, because of the ??= that stores
    /// it.
    /// </summary>
    private ErrorMessage _logoutError;
    private Task _initializeTask;
    /// <summary>
    /// The running sign-in, first factor or second; FinishLoginAsync takes it and clears it.
    /// </summary>
    private Task _loginTask;
    /// <summary>
    /// Captured when a sign-in starts, passed to the credential provider, and stored or removed
    /// after success.
    /// </summary>
    private Credentials _credentials;
    /// <summary>
    /// Auto sign-in or the service answer is tried at most once per instance, even when it fails.
    /// </summary>
    private bool _autoLoginTried;
    /// <summary>
    /// Reset at every start; set by HandleProcessingDone only while a sign-in task exists.
    /// </summary>
    private bool _canceled;

    public LoginLogic(LoginData loginData, Func<bool> shouldAutoLogin, string caFingerprint, ActionCenter actionCenter,
        IControllerLoginApi controllerLoginApi, ISecureStorage secureStorage, ISettingsManager settingsManager,
        FileCertificateStore certificateStore, IConfiguratorManager configuratorManager, Profile profile)
    {
        _loginData = loginData;
        _shouldAutoLogin = shouldAutoLogin;
        _caFingerprint = caFingerprint;
        _actionCenter = actionCenter;
        _controllerLoginApi = controllerLoginApi;
        _secureStorage = secureStorage;
        _settingsManager = settingsManager;
        _certificateStore = certificateStore;
        _configuratorManager = configuratorManager;
        _profile = profile;
    }

    /// <summary>
    /// Returns true once signed in. The logout error is shown on the login action.
    /// </summary>
    public async Task<bool> ProcessAsync(ErrorMessage logoutError, bool removeCredentials, Time currentTime)
    {
        if (_loginAction == null)
        {
            _logoutError ??= logoutError;
            // Initialization is started once and runs off the caller's thread; every call returns
            // false until ShowLoginActionAsync has created the action.
            _initializeTask ??= Task.Run(InitializeController);
            if (_initializeTask.IsCompleted)
            {
                await ShowLoginActionAsync().ConfigureAwait(false);
            }

            return false;
        }

        if (_loginTask != null)
        {
            // While the task runs this returns false; once it has completed, FinishLoginAsync
            // decides the result.
            return _loginTask.IsCompleted && await FinishLoginAsync().ConfigureAwait(false);
        }

        if (_mfaAction != null)
        {
            // Other states of the second-factor action leave it waiting for the UI. GoToLogin
            // returns to the password form; any other submission starts the second-factor sign-in.
            if (_mfaAction.State == ActionState.SUBMITTED)
            {
                if (_mfaAction.GoToLogin)
                {
                    await ShowPasswordAsync(null).ConfigureAwait(false);
                }
                else
                {
                    StartSecondFactor();
                }
            }

            return false;
        }

        // A service answers any action kind; otherwise an external action needs AutoSaml and a
        // credentials action needs _shouldAutoLogin, so a certificate action is never
        // auto-answered. removeCredentials blocks every kind, and the flag is set first so a
        // failure is not retried.
        if (!_autoLoginTried && !removeCredentials && _loginAction.State == ActionState.WAITING && (_settingsManager.IsService ||
            (_loginAction is ExternalLoginAction ? _settingsManager.AutoSaml : _loginAction is CredentialsLoginAction && _shouldAutoLogin())))
        {
            _autoLoginTried = true;
            await (_settingsManager.IsService ? AnswerAsServiceAsync(_loginAction) : AutoLoginAsync()).ConfigureAwait(false);
        }

        if (_loginAction.State == ActionState.SUBMITTED)
        {
            // A certificate action that is not ready goes back to the UI; it is submitted again
            // after the user's next change.
            if (_loginAction is CertificateLoginAction certificateAction && !IsCertificateReady(certificateAction))
            {
                await _actionCenter.RequestNewInputAsync(_loginAction).ConfigureAwait(false);
                return false;
            }

            StartLogin();
        }

        return false;
    }

    /// <summary>
    /// Replaces the profile's identity provider, known by name only, by the controller's one.
    /// </summary>
    private void InitializeController()
    {
        // The outputs after the provider are discarded; a failure throws before the profile's
        // provider is replaced.
        _controllerLoginApi.InitializeController(_loginData.ControllerUrl, _caFingerprint, _loginData.IdentityProvider.Name, null,
            out var identityProvider, out _, out _);
        _loginData.IdentityProvider = identityProvider;
    }

    /// <summary>
    /// The credentials form is also the one shown when the controller could not tell the kind.
    /// </summary>
    private async Task ShowLoginActionAsync()
    {
        ErrorMessage errorMessage = _logoutError;
        try
        {
            // Awaiting rethrows an initialization failure, whose message then replaces the logout
            // error on the form.
            await _initializeTask.ConfigureAwait(false);
        }
        catch (Exception e)
        {
            errorMessage = ToErrorMessage(e);
        }

        // After a failed initialization the provider is still the profile's own, so the form
        // follows that provider's type.
        _loginAction = _loginData.IdentityProvider switch
        {
            SamlProvider provider => new ExternalLoginAction { Provider = provider.Name },
            CertificateProvider => new CertificateLoginAction { Certificates = _certificateStore.ReadCertificates() },
            _ => new CredentialsLoginAction(),
        };
        _loginAction.ErrorMessage = errorMessage;

        // Subscribed before the action is shown, so a cancel during a later sign-in is seen.
        _loginAction.OnProcessingDone += HandleProcessingDone;
        await _actionCenter.RequestNewInputAsync(_loginAction).ConfigureAwait(false);
    }

    private async Task AutoLoginAsync()
    {
        // This method is reached only for external and credentials actions, so any other action
        // starts the external sign-in.
        if (_loginAction is not CredentialsLoginAction credentialsAction)
        {
            Log.Info("Starting the external sign-in without asking (auto SAML).");
            await _loginAction.SubmitWithLinksAsync().ConfigureAwait(false);
            return;
        }

        var credentials = _secureStorage.FetchCredentials(_settingsManager.Profile);
        if (credentials == null)
        {
            // Without stored credentials the form stays waiting for the user; _autoLoginTried
            // prevents another attempt.
            return;
        }

        Log.Info($"Signing in with the remembered credentials of '{credentials.Username}'.");
        // Only the username goes onto the form; UseStoredCredentials makes StartLogin fetch the
        // password from storage.
        credentialsAction.Username = credentials.Username;
        _loginAction.UseStoredCredentials = true;
        _loginAction.RememberMe = true;
        _loginAction.AutoLoginOngoing = true;
        await _loginAction.SubmitWithLinksAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// A service answers the action itself; one it cannot answer keeps the refusal as its error.
    /// </summary>
    private async Task AnswerAsServiceAsync(LoginAction action)
    {
        Log.Info($"Answering {action.GetType().Name} as a service.");
        try
        {
            // Only ProviderNotSupportedException is caught here; any other exception propagates to
            // the caller of ProcessAsync.
            await action.ServiceResponseAsync(_configuratorManager).ConfigureAwait(false);
        }
        catch (ProviderNotSupportedException e)
        {
            Log.Info($"The service cannot answer it: {e.Message}");
            action.ErrorMessage = new ErrorMessage(e.Message);
            await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// False when the action must wait for the UI again: after a refresh of the certificates, a
    /// withdrawn PIN prompt, without a certificate, or to ask for the PIN.
    /// </summary>
    private bool IsCertificateReady(CertificateLoginAction action)
    {
        // The checks run in a fixed order: a PIN clear happens first and does not end the check,
        // while refresh, a withdrawn PIN prompt or a missing certificate each end it with false.
        if (action.CleanPin)
        {
            action.CleanPin = false;
            action.Pin = null;
        }

        if (action.Refresh)
        {
            action.Refresh = false;
            action.Certificates = _certificateStore.ReadCertificates();
            // The new list is searched by the Id of the previous selection, so the choice survives
            // the refresh when that certificate is still listed.
            action.SetCertificateThumbprint(action.SelectedCertificate?.Id);
            return false;
        }

        if (action.CancelPinUi)
        {
            action.CancelPinUi = false;
            action.ShowPinUi = false;
            return false;
        }

        if (action.SelectedCertificate == null)
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificateFailed);
            return false;
        }

        // For example, a certificate that needs a PIN with no entered PIN and no cached PIN shows
        // the prompt and returns false; after the UI submits a PIN it returns true.
        action.ShowPinUi = action.SelectedCertificate.RequiresPin && action.Pin == null && action.SelectedCertificate.Pin == null;
        return !action.ShowPinUi;
    }

    private void StartLogin()
    {
        _canceled = false;
        var credentialsAction = _loginAction as CredentialsLoginAction;
        // For external and certificate actions credentialsAction is null, so the new Credentials
        // holds only nulls. The password is kept both as a secure string and as plain text.
        _credentials = _loginAction.UseStoredCredentials
            ? _secureStorage.FetchCredentials(_settingsManager.Profile)
            : new Credentials
            {
                Username = credentialsAction?.Username,
                SecurePassword = credentialsAction?.Password,
                Password = credentialsAction?.Password?.ToPlainText(),
            };
        _loginTask = Task.Run(LoginAsync);
        _loginAction.Authenticating = true;
    }

    private async Task LoginAsync()
    {
        // The provider is fetched again before every attempt, and the settings below are put on
        // that new instance, so this call must come first.
        InitializeController();
        if (_loginData.IdentityProvider is CredentialProvider credentialProvider)
        {
            credentialProvider.Credentials = _credentials;
            credentialProvider.RememberMe = _loginAction.RememberMe;
        }
        else if (_loginData.IdentityProvider is SamlProvider samlProvider && _loginAction is ExternalLoginAction externalAction)
        {
            samlProvider.SamlResponse = externalAction.SamlResponse;
            samlProvider.SwitchUser = externalAction.SwitchUser;
            // The SAML response is used once; a retry needs a new callback to fill it again.
            externalAction.SamlResponse = null;
        }
        else if (_loginData.IdentityProvider is CertificateProvider certificateProvider && _loginAction is CertificateLoginAction certificateAction)
        {
            certificateProvider.SecureCertificate = certificateAction.SelectedCertificate;
            certificateProvider.Pin = certificateAction.Pin;
        }

        // The failure text handed to the controller call depends on the provider kind; unknown
        // kinds get the invalid-password text.
        string authenticationFailed = _loginData.IdentityProvider switch
        {
            SamlProvider => DisplayMessages.SamlFailed,
            CertificateProvider => DisplayMessages.CertificateFailed,
            _ => DisplayMessages.InvalidPassword,
        };
        try
        {
            await _controllerLoginApi.LoginAsync(_loginData,
                new AuthenticationDisplayMessages { AuthenticationFailed = authenticationFailed }).ConfigureAwait(false);
        }
        catch (OnBoardingOtpException)
        {
            // The seed is fetched on the background task before rethrowing, so FinishLoginAsync
            // finds it when it shows the second factor.
            _loginData.OnBoardingOtpSeed = _controllerLoginApi.InitializeOnBoardingOtpSeed();
            throw;
        }
    }

    private void StartSecondFactor()
    {
        _canceled = false;
        var action = _mfaAction;
        // The action is captured in a local, so the task keeps answering this action even if
        // _mfaAction changes meanwhile.
        _loginTask = Task.Run(() => LoginWithSecondFactorAsync(action));
        action.Authenticating = true;
    }

    private async Task LoginWithSecondFactorAsync(LoginMfaAction action)
    {
        try
        {
            // A code action sends the typed code, and a FIDO2 action with a FIDO2 seed sends the
            // authenticator's answer. Every other case, including a push action, sends the literal
            // push.
            string otp = action switch
            {
                LoginMfaCodeAction code => code.Otp,
                LoginMfaFido2Action fido2 when action.Seed is FIDO2Otp seed => Fido2Authenticator.Answer(seed.Challenge, seed.IsRegistrationFlow, fido2.Pin),
                _ => "push",
            };
            // The callback lets the controller call observe a cancel made while it waits.
            await _controllerLoginApi.LoginWithOnBoardingOtpAsync(_loginData, otp, () => _canceled).ConfigureAwait(false);
        }
        catch (Fido2Exception e)
        {
            Log.Info($"The security key refused: {e.Message}");
            ((LoginMfaFido2Action)action).PinRequired |= e.PinRequired;
            throw new ErrorMessageException(e.PinRequired ? DisplayMessages.Fido2PinRequired : DisplayMessages.Fido2Failed);
        }
        catch (RadiusReinitializeException)
        {
            Log.Info("The RADIUS challenge has expired; asking for a new one.");
            // The fresh seed goes to both the action and the login data; the thrown message is
            // then shown on the same action by FinishLoginAsync.
            action.Seed = _loginData.OnBoardingOtpSeed = _controllerLoginApi.InitializeOnBoardingOtpSeed();
            throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(false, false, true));
        }
    }

    private async Task ShowSecondFactorAsync(string otpMessage)
    {
        Log.Info($"Sign-in needs a second factor ({_loginData.OnBoardingOtpSeed?.GetType().Name}).");
        // Any seed other than push or FIDO2, such as a RADIUS challenge, gets the code-entry
        // action.
        _mfaAction = _loginData.OnBoardingOtpSeed switch
        {
            PushOtp => new LoginMfaPushAction(otpMessage, _loginData.OnBoardingOtpSeed),
            FIDO2Otp => new LoginMfaFido2Action(otpMessage, _loginData.OnBoardingOtpSeed),
            _ => new LoginMfaCodeAction(otpMessage, _loginData.OnBoardingOtpSeed),
        };
        _mfaAction.OnProcessingDone += HandleProcessingDone;
        await _actionCenter.RemoveRequestAsync(_loginAction, true).ConfigureAwait(false);
        await _actionCenter.RequestNewInputAsync(_mfaAction).ConfigureAwait(false);
        if (_settingsManager.IsService)
        {
            await AnswerAsServiceAsync(_mfaAction).ConfigureAwait(false);
        }
    }

    private async Task ShowPasswordAsync(ErrorMessage errorMessage)
    {
        _mfaAction.OnProcessingDone -= HandleProcessingDone;
        await _actionCenter.RemoveRequestAsync(_mfaAction, true).ConfigureAwait(false);
        _mfaAction = null;
        // Clearing the seed means the next attempt starts again from the first factor.
        _loginData.OnBoardingOtpSeed = null;
        _loginAction.ErrorMessage = errorMessage;
        await _actionCenter.RequestNewInputAsync(_loginAction).ConfigureAwait(false);
    }

    private async Task<bool> FinishLoginAsync()
    {
        var loginTask = _loginTask;
        _loginTask = null;
        // Errors are shown on the action currently in front of the user: the second factor's if
        // one exists, else the login action.
        LoginAction action = (LoginAction)_mfaAction ?? _loginAction;
        action.Authenticating = false;
        _loginAction.AutoLoginOngoing = false;

        try
        {
            await loginTask.ConfigureAwait(false);
        }
        catch (HttpSeeOtherException e) when (_loginAction is ExternalLoginAction externalAction && !_canceled)
        {
            Log.Info("Sending the external identity provider's sign-in link to the UI.");
            externalAction.LoginInProgress = true;
            _actionCenter.SendSamlLink(SeeOtherRestErrorContract.FromBody(e.Body).Location, externalAction.LiveAppInstance);
            // The action is shown again so the callback's token can submit it a second time.
            await _actionCenter.RequestNewInputAsync(_loginAction).ConfigureAwait(false);
            return false;
        }
        catch (OnBoardingOtpException e) when (!_canceled)
        {
            await ShowSecondFactorAsync(e.OtpMessage).ConfigureAwait(false);
            return false;
        }
        catch (OnBoardingLoginException) when (!_canceled)
        {
            await ShowPasswordAsync(new ErrorMessage(DisplayMessages.LoginFailed)).ConfigureAwait(false);
            return false;
        }
        catch (Exception e) when (_mfaAction == null || !_canceled)
        {
            // A canceled first-factor sign-in shows the form again without an error.
            action.ErrorMessage = _canceled ? null : ToErrorMessage(e);
            if (action is ExternalLoginAction externalAction)
            {
                externalAction.LoginInProgress = false;
            }
            else if (action is CertificateLoginAction certificateAction)
            {
                // The entered PIN is dropped after a failure, so the next submit asks for it again
                // unless one is cached.
                certificateAction.Pin = null;
            }

            await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
            return false;
        }
        catch (Exception)
        {
            // The user canceled the second factor: an answer still arriving is dropped.
            await ShowPasswordAsync(null).ConfigureAwait(false);
            return false;
        }

        // A sign-in that succeeded after a cancel is undone with the controller and leaves the
        // user at the form.
        if (_canceled)
        {
            Log.Info("Sign-in canceled after it succeeded; signing out of the controller.");
            _controllerLoginApi.CleanUp();
            await (_mfaAction != null ? ShowPasswordAsync(null) : _actionCenter.RequestNewInputAsync(_loginAction)).ConfigureAwait(false);
            return false;
        }

        RememberCredentials();
        // The PIN is cached on the certificate only when one was entered and caching was chosen;
        // IsCertificateReady later skips the prompt for it.
        if (_loginAction is CertificateLoginAction { Pin: not null, UsePinCaching: true } pinAction)
        {
            pinAction.SelectedCertificate.Pin = pinAction.Pin;
        }

        // The profile takes the controller's provider only after a successful, not canceled
        // sign-in.
        _profile.IdentityProvider = _loginData.IdentityProvider;
        _loginAction.OnProcessingDone -= HandleProcessingDone;
        await _actionCenter.RemoveRequestAsync(_loginAction).ConfigureAwait(false);
        if (_mfaAction != null)
        {
            _mfaAction.OnProcessingDone -= HandleProcessingDone;
            await _actionCenter.RemoveRequestAsync(_mfaAction).ConfigureAwait(false);
        }

        return true;
    }

    private static ErrorMessage ToErrorMessage(Exception e)
    {
        // Messages meant for the user are shown as they are, with their code; anything else is
        // logged in full and shown as an internal error.
        if (e is ErrorMessageException errorMessageException)
        {
            Log.Info($"Sign-in failed: {e.Message}");
            return new ErrorMessage(e.Message, errorMessageException.Code);
        }

        Log.Error($"Sign-in failed: {e}");
        return new ErrorMessage(DisplayMessages.InternalError);
    }

    /// <summary>
    /// With remember me, unless the controller's policy forbids keeping the user signed in.
    /// </summary>
    private void RememberCredentials()
    {
        if (_loginAction.RememberMe && _loginData.ForceKeepMeSignedIn != Toggle.Disabled)
        {
            _secureStorage.StoreCredentials(_settingsManager.Profile, _credentials);
        }
        else
        {
            // Without remember me, or when the policy forbids it, earlier stored credentials of
            // the profile are deleted too.
            _secureStorage.RemoveCredentials(_settingsManager.Profile);
        }
    }

    /// <summary>
    /// Processing ends while the sign-in runs only when the UI cancels it.
    /// </summary>
    private void HandleProcessingDone()
    {
        // The flag only marks the running task; the task itself continues, and FinishLoginAsync
        // applies the cancel once it ends.
        if (_loginTask != null)
        {
            _canceled = true;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Both actions are unsubscribed and removed; a sign-in task still running is not awaited.
        if (_loginAction != null)
        {
            _loginAction.OnProcessingDone -= HandleProcessingDone;
            await _actionCenter.RemoveRequestAsync(_loginAction, true).ConfigureAwait(false);
        }

        if (_mfaAction != null)
        {
            _mfaAction.OnProcessingDone -= HandleProcessingDone;
            await _actionCenter.RemoveRequestAsync(_mfaAction, true).ConfigureAwait(false);
        }
    }
}
