using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Service;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates the parts of a signed-in session. The site status provider comes first, since the
/// others depend on it.
/// </summary>
public class ConnectedLogicFactory
{
    private const int UpdateDeviceClaimsFrequencySeconds = 300;

    /// <summary>
    /// How long the session waits before it tries the driver again.
    /// </summary>
    private const double VpnDriverRetrySeconds = 5;

    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ControllerApi _controllerApi;
    private readonly ActionCenter _actionCenter;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly ClientType _clientType;
    private readonly IDeviceClaimsTokenConsumer _deviceClaimsTokenConsumer;
    private readonly LogPackageHandler _logPackageHandler;
    private readonly string _driverHost;
    private readonly int _driverPort;
    private VpnDriverClient _vpnDriver;

    /// <summary>
    /// The controller API and the action center are the session's own; driverHost and driverPort
    /// are the driver service's (the settings' driverHost and driverPort).
    /// </summary>
    public ConnectedLogicFactory(ITokenProvider tokenProvider, ICertificateProvider certificateProvider, ControllerApi controllerApi,
        ActionCenter actionCenter, ISystemInformationProvider systemInformationProvider, ClientType clientType,
        IDeviceClaimsTokenConsumer deviceClaimsTokenConsumer, LogPackageHandler logPackageHandler, string driverHost, int driverPort)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _controllerApi = controllerApi;
        _actionCenter = actionCenter;
        _systemInformationProvider = systemInformationProvider;
        _clientType = clientType;
        _deviceClaimsTokenConsumer = deviceClaimsTokenConsumer;
        _logPackageHandler = logPackageHandler;
        _driverHost = driverHost;
        _driverPort = driverPort;
    }

    public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData)
    {
        return new SiteStatusProvider(_tokenProvider, _certificateProvider);
    }

    /// <summary>
    /// A web, connector or SSO client has no device network of its own to watch.
    /// </summary>
    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider)
    {
        return _clientType is ClientType.Web or ClientType.Connector or ClientType.Sso
            ? new NullDeviceNetworkLogic()
            : new DeviceNetworkLogic(_tokenProvider, siteStatusProvider, _systemInformationProvider);
    }

    /// <summary>
    /// Each session has a link of its own to the driver; the sites' control channels go over it.
    /// </summary>
    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider)
    {
        _vpnDriver = new(new VpnDriverCommunication(new TcpTextCommunicationFactory(_driverHost, _driverPort)));
        return new VpnDriverLogic(_vpnDriver, new RetryTimer(VpnDriverRetrySeconds, RetryTimer.Behavior.Inactive),
            siteStatusProvider, _certificateProvider);
    }

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData)
    {
        return new UserActionLifeCycleLogic(_actionCenter, _controllerApi, loginData.IdentityProvider);
    }

    /// <summary>
    /// After the driver logic, whose link carries the gateways' control channels.
    /// </summary>
    public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider)
    {
        return new SitesLogic(siteStatusProvider, new GatewayLogicFactory(new VpnDriverControlChannelFactory(_vpnDriver), tokenProvider,
            _deviceClaimsTokenConsumer, siteStatusProvider, userActionLifeCycleLogic, _logPackageHandler));
    }

    public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic,
        UserActionLifeCycleLogic userActionLifeCycleLogic)
    {
        return new ClientAppLogic(sitesLogic, _actionCenter);
    }

    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider)
    {
        return new ControllerLogic(loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi, userActionLifeCycleLogic,
            _tokenProvider, _certificateProvider, siteStatusProvider, UpdateDeviceClaimsFrequencySeconds);
    }
}
