using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// External-provider login. There is no service response override, so that path throws
/// ProviderNotSupportedException.
/// </summary>
public class ExternalLoginAction : AuthenticationLoginAction
{
    public bool LoginInProgress { get; set; }

    public string? Username { get; set; }

    public string? Provider { get; set; }

    public bool SwitchUser { get; set; }

    public Guid? LiveAppInstance { get; set; }

    /// <summary>
    /// The token of the sign-in callback, until the login logic takes it.
    /// </summary>
    public string? SamlResponse { get; set; }
}
