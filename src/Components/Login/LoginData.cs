using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// The state of one sign-in, shared by the login logic, the controller login and the session.
/// Consumables made before sign-in completes wait here.
/// </summary>
public class LoginData
{
    public ControllerUrl ControllerUrl { get; set; }

    public IdentityProvider IdentityProvider { get; set; }

    public List<IConsumable> Consumables { get; } = [];

    public Toggle? ForceKeepMeSignedIn { get; set; }

    public IOtpSeed OnBoardingOtpSeed { get; set; }
}
