using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Runs the interactive part of an identity provider's sign-in, for background token renewal:
/// the renewal prompt, whose answer goes into the provider before the claims token is updated. An
/// external provider's first answer is its sign-in link; the callback's token answers the prompt again.
/// Created by UserActionLifeCycleLogic.CreateProviderHandler.
/// </summary>
public class ProviderHandler(IdentityProvider identityProvider, ActionCenter actionCenter)
{
    private TokenRenewalAction? _action;
    private System.Action? _onAnswered;

    /// <summary>
    /// Shows the prompt, or again with the last error; onAnswered runs once the user answered.
    /// </summary>
    public async Task StartRenewalAsync(System.Action onAnswered)
    {
        _onAnswered = onAnswered;
        if (_action == null)
        {
            _action = new TokenRenewalAction(identityProvider);
            _action.OnStateChange += HandleStateChange;
        }

        await actionCenter.RequestNewInputAsync(_action).ConfigureAwait(false);
    }

    /// <summary>
    /// Null: the renewal succeeded and the prompt goes. Otherwise the prompt keeps the error for
    /// when it is shown again.
    /// </summary>
    public async Task RenewalResultAsync(ErrorMessage? errorMessage)
    {
        if (_action == null)
        {
            return;
        }

        if (errorMessage != null)
        {
            _action.ErrorMessage = errorMessage;
            return;
        }

        _action.OnStateChange -= HandleStateChange;
        await actionCenter.RemoveRequestAsync(_action).ConfigureAwait(false);
        _action = null;
    }

    public void SendSamlLink(string url) => actionCenter.SendSamlLink(url, null);

    private void HandleStateChange(ActionState state)
    {
        if (state != ActionState.SUBMITTED)
        {
            return;
        }

        _action!.RemoveErrorMessage();
        if (identityProvider is CredentialProvider credentialProvider)
        {
            credentialProvider.Credentials = new Credentials { Username = credentialProvider.Credentials?.Username, Password = _action.Password };
        }
        else if (identityProvider is CertificateProvider certificateProvider && _action.Pin != null)
        {
            certificateProvider.Pin = new System.Net.NetworkCredential(string.Empty, _action.Pin).SecurePassword;
        }
        else if (identityProvider is SamlProvider samlProvider)
        {
            samlProvider.SamlResponse = _action.SamlResponse;
            _action.SamlResponse = null;
        }

        _onAnswered?.Invoke();
    }
}
