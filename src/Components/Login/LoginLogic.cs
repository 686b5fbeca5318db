using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Resources.AuthenticationDisplayStrategy;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// The sign-in flow of one session: shows the login action for the profile's identity provider,
/// and once the UI submits it, signs in to the controller in the background. A failure goes back
/// to the login action as its error message; the remembered credentials sign in without asking
/// when auto sign-in is on.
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
    private LoginAction _loginAction;
    private Task _loginTask;
    private Credentials _credentials;
    private bool _autoLoginTried;
    private bool _canceled;

    public LoginLogic(LoginData loginData, Func<bool> shouldAutoLogin, string caFingerprint, ActionCenter actionCenter,
        IControllerLoginApi controllerLoginApi, ISecureStorage secureStorage, ISettingsManager settingsManager)
    {
        _loginData = loginData;
        _shouldAutoLogin = shouldAutoLogin;
        _caFingerprint = caFingerprint;
        _actionCenter = actionCenter;
        _controllerLoginApi = controllerLoginApi;
        _secureStorage = secureStorage;
        _settingsManager = settingsManager;
    }

    /// <summary>
    /// Returns true once signed in.
    /// </summary>
    public async Task<bool> ProcessAsync(ErrorMessage logoutError, bool removeCredentials, Time currentTime)
    {
        if (_loginAction == null)
        {
            _loginAction = _loginData.IdentityProvider switch
            {
                CredentialProvider => new CredentialsLoginAction(),
                var provider => throw new ProviderNotSupportedException($"Identity provider '{provider}' is not supported"),
            };
            _loginAction.ErrorMessage = logoutError;
            _loginAction.OnProcessingDone += HandleProcessingDone;
            await _actionCenter.RequestNewInputAsync(_loginAction).ConfigureAwait(false);
        }

        if (!_autoLoginTried && !removeCredentials && _shouldAutoLogin() && _loginAction.State == ActionState.WAITING)
        {
            _autoLoginTried = true;
            await AutoLoginAsync().ConfigureAwait(false);
        }

        if (_loginTask == null)
        {
            if (_loginAction.State == ActionState.SUBMITTED)
            {
                StartLogin();
            }

            return false;
        }

        if (!_loginTask.IsCompleted)
        {
            return false;
        }

        return await FinishLoginAsync().ConfigureAwait(false);
    }

    private async Task AutoLoginAsync()
    {
        var credentials = _secureStorage.FetchCredentials(_settingsManager.Profile);
        if (credentials == null || _loginAction is not CredentialsLoginAction credentialsLoginAction)
        {
            return;
        }

        Log.Info($"Signing in with the remembered credentials of '{credentials.Username}'.");
        credentialsLoginAction.Username = credentials.Username;
        credentialsLoginAction.UseStoredCredentials = true;
        credentialsLoginAction.RememberMe = true;
        credentialsLoginAction.AutoLoginOngoing = true;
        await credentialsLoginAction.SubmitWithLinksAsync().ConfigureAwait(false);
    }

    private void StartLogin()
    {
        _canceled = false;
        _credentials = _loginAction switch
        {
            CredentialsLoginAction { UseStoredCredentials: true } => _secureStorage.FetchCredentials(_settingsManager.Profile),
            CredentialsLoginAction action => new Credentials
            {
                Username = action.Username,
                SecurePassword = action.Password,
                Password = action.Password?.ToPlainText(),
            },
            _ => null,
        };
        _loginTask = Task.Run(LoginAsync);
        _loginAction.Authenticating = true;
    }

    private async Task LoginAsync()
    {
        _controllerLoginApi.InitializeController(_loginData.ControllerUrl, _caFingerprint, _loginData.IdentityProvider.Name, null,
            out var identityProvider, out _, out _);
        if (identityProvider is CredentialProvider credentialProvider)
        {
            credentialProvider.Credentials = _credentials;
            credentialProvider.RememberMe = (_loginAction as AuthenticationLoginAction)?.RememberMe ?? false;
        }

        _loginData.IdentityProvider = identityProvider;
        await _controllerLoginApi.LoginAsync(_loginData,
            new AuthenticationDisplayMessages { AuthenticationFailed = DisplayMessages.InvalidPassword }).ConfigureAwait(false);
    }

    private async Task<bool> FinishLoginAsync()
    {
        var loginTask = _loginTask;
        _loginTask = null;
        _loginAction.Authenticating = false;
        if (_loginAction is AuthenticationLoginAction authenticationLoginAction)
        {
            authenticationLoginAction.AutoLoginOngoing = false;
        }

        try
        {
            await loginTask.ConfigureAwait(false);
        }
        catch (Exception e)
        {
            if (e is ErrorMessageException)
            {
                Log.Info($"Sign-in failed: {e.Message}");
            }
            else
            {
                Log.Error($"Sign-in failed: {e}");
            }

            _loginAction.ErrorMessage = _canceled ? null : e switch
            {
                ErrorMessageException errorMessageException => new ErrorMessage(e.Message, errorMessageException.Code),
                _ => new ErrorMessage(DisplayMessages.InternalError),
            };
            await _actionCenter.RequestNewInputAsync(_loginAction).ConfigureAwait(false);
            return false;
        }

        if (_canceled)
        {
            Log.Info("Sign-in canceled after it succeeded; signing out of the controller.");
            _controllerLoginApi.CleanUp();
            await _actionCenter.RequestNewInputAsync(_loginAction).ConfigureAwait(false);
            return false;
        }

        RememberCredentials();
        _loginAction.OnProcessingDone -= HandleProcessingDone;
        await _actionCenter.RemoveRequestAsync(_loginAction).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// With remember me, unless the controller's policy forbids keeping the user signed in.
    /// </summary>
    private void RememberCredentials()
    {
        if (_loginAction is AuthenticationLoginAction { RememberMe: true } && _loginData.ForceKeepMeSignedIn != Toggle.Disabled)
        {
            _secureStorage.StoreCredentials(_settingsManager.Profile, _credentials);
        }
        else
        {
            _secureStorage.RemoveCredentials(_settingsManager.Profile);
        }
    }

    /// <summary>
    /// Processing ends while the sign-in runs only when the UI cancels it.
    /// </summary>
    private void HandleProcessingDone()
    {
        if (_loginTask != null)
        {
            _canceled = true;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_loginAction != null)
        {
            _loginAction.OnProcessingDone -= HandleProcessingDone;
            await _actionCenter.RemoveRequestAsync(_loginAction, true).ConfigureAwait(false);
        }
    }
}
