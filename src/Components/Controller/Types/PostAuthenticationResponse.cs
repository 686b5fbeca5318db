using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// What a (re)authentication leaves for its caller to act on.
/// </summary>
public class PostAuthenticationResponse
{
    public PasswordWarningContract PasswordWarning { get; set; }
}
