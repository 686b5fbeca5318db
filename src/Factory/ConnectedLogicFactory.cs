using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates the parts of a signed-in session. The site status provider comes first, since the
/// others depend on it.
/// </summary>
public class ConnectedLogicFactory
{
    private const int UpdateDeviceClaimsFrequencySeconds = 300;

    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ControllerApi _controllerApi;
    private readonly ActionCenter _actionCenter;
    private readonly ISystemInformationProvider _systemInformationProvider;

    /// <summary>
    /// The controller API and the action center are the session's own.
    /// </summary>
    public ConnectedLogicFactory(ITokenProvider tokenProvider, ICertificateProvider certificateProvider, ControllerApi controllerApi,
        ActionCenter actionCenter, ISystemInformationProvider systemInformationProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _controllerApi = controllerApi;
        _actionCenter = actionCenter;
        _systemInformationProvider = systemInformationProvider;
    }

    public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData)
    {
        throw new NotImplementedException();
    }

    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider)
    {
        return new DeviceNetworkLogic(_tokenProvider, siteStatusProvider, _systemInformationProvider);
    }

    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider)
    {
        throw new NotImplementedException();
    }

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData)
    {
        return new UserActionLifeCycleLogic(_actionCenter);
    }

    public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider)
    {
        throw new NotImplementedException();
    }

    public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic,
        UserActionLifeCycleLogic userActionLifeCycleLogic)
    {
        return new ClientAppLogic();
    }

    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider)
    {
        return new ControllerLogic(loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi, userActionLifeCycleLogic,
            _tokenProvider, _certificateProvider, siteStatusProvider, UpdateDeviceClaimsFrequencySeconds);
    }
}
