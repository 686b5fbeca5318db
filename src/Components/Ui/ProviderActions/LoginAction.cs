/*
 * Base for login actions: Authenticating reads and writes the processing flag, and both response
 * entry points end in ServiceResponseAsync, which throws ProviderNotSupportedException unless a
 * subclass overrides it.
 */
using Shared.Client.App.Interfaces;
using Shared.Utility.Json.Converters;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class LoginAction : ProcessingAction, ILoginAction
{

    public bool GoToLogin { get; private set; }

    public bool Authenticating
    {
        get => Processing;
        set => Processing = value;
    }

    /// <summary>
    /// GoToLogin is assigned before the awaited submit, so it is already set while the submit runs.
    /// </summary>
    public async Task SubmitWithLinksAsync(bool goToLogin = false)
    {
        GoToLogin = goToLogin;
        await SubmitWithProcessingAsync().ConfigureAwait(false);
    }

    public Task PlapResponseAsync(IConfiguratorManager configurationManager) => ServiceResponseAsync(configurationManager);

    public virtual Task ServiceResponseAsync(IConfiguratorManager configurationManager) =>
        throw new ProviderNotSupportedException("Identity provider is not supported");
}
