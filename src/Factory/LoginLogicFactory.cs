using Shared.Client.App.Configuration;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates the login logic of one session.
/// </summary>
public class LoginLogicFactory(Profile profile, ActionCenter actionCenter, IControllerLoginApi controllerLoginApi, AppConfiguration appConfig)
{
    /// <summary>
    /// shouldAutoLogin is asked again on every use, so later changes reach the login logic.
    /// </summary>
    public LoginLogic Create(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso)
    {
        return new LoginLogic(loginData, shouldAutoLogin, profile.CaFingerprint, actionCenter, controllerLoginApi,
            appConfig.SecureStorage, appConfig.SettingsManager, appConfig.CertificateStore, appConfig.ConfiguratorManager, profile);
    }
}
