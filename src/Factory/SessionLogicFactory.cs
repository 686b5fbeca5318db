/*
 * Each call builds a new set of per-session objects and wires them into one session logic. A token
 * provider, certificate provider, device-claims handler and controller API are made once per call
 * and handed to both the login and the connected factories, so both phases of a session act on the
 * same tokens, certificates and action center. The constructor's arguments are shared by every
 * session.
 */
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates the session of a profile, with an action center, session details, tokens, certificates,
/// device claims, controller APIs and factories of its own; the other parts are shared by all sessions.
/// </summary>
public class SessionLogicFactory(
    AppConfiguration appConfig,
    VersionUpdateLogic versionUpdateLogic,
    StatusProvider statusProvider,
    IShortcutHandler shortcutHandler,
    ISystemInformationProvider systemInformationProvider,
    Components.Setup.Setup setup,
    OverrideSrcIpProvider overrideSrcIpProvider,
    int connectionTimeout,
    string driverHost,
    int driverPort)
{
    /// <summary>
    /// Fresh objects on each call mean that two profiles never share tokens, certificates or
    /// prompts.
    /// </summary>
    public async Task<ISessionLogic> CreateAsync(Profile profile)
    {
        var deviceClaimsHandler = new DeviceClaimsHandler();
        var tokenProvider = new TokenProvider();
        // Creation follows the dependencies: the token provider feeds the certificate provider,
        // and both feed the controller APIs.
        var certificateProvider = new CertificateProvider(appConfig.SecureStorage, tokenProvider);
        var controllerApi = new ControllerApi(appConfig.SecureStorage, systemInformationProvider, certificateProvider,
            tokenProvider, setup, deviceClaimsHandler, overrideSrcIpProvider, connectionTimeout);
        // The CA comes from the secure storage or the controller, never only from an OS store.
        var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, appConfig.SecureStorage,
            tokenProvider, false);
        // One action center per session receives the login prompts and the connected prompts
        // alike.
        var actionCenter = new ActionCenter(shortcutHandler);

        // Only the connected factory receives the driver host and port. The version-update logic
        // is wrapped with this session's certificate provider.
        return await SessionLogic.CreateAsync(actionCenter,
            profile,
            tokenProvider,
            deviceClaimsHandler,
            new LoginLogicFactory(profile, actionCenter, controllerLoginApi, appConfig),
            new ConnectedLogicFactory(tokenProvider, certificateProvider, controllerApi, actionCenter, systemInformationProvider,
                statusProvider.AppSettings.ClientType, deviceClaimsHandler, statusProvider.LogPackageHandler, driverHost, driverPort),
            appConfig,
            new SessionVersionUpdateLogic(versionUpdateLogic, certificateProvider),
            statusProvider,
            new SessionDetailsHandler(),
            certificateProvider,
            statusProvider.AppSettings.ClientType,
            controllerApi,
            controllerLoginApi);
    }
}
