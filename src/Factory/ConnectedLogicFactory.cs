using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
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
    /// <summary>
    /// How long the session waits before it tries the driver again.
    /// </summary>
    private const double VpnDriverRetrySeconds = 5;

    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly string _driverHost;
    private readonly int _driverPort;

    /// <summary>
    /// driverHost and driverPort are the driver service's (the settings' driverHost, driverPort).
    /// </summary>
    public ConnectedLogicFactory(ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
        string driverHost, int driverPort)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _driverHost = driverHost;
        _driverPort = driverPort;
    }

    public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData)
    {
        return new SiteStatusProvider(_tokenProvider, _certificateProvider);
    }

    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Each session has a link of its own to the driver.
    /// </summary>
    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider)
    {
        VpnDriverClient vpnDriver = new(new VpnDriverCommunication(new TcpTextCommunicationFactory(_driverHost, _driverPort)));
        return new VpnDriverLogic(vpnDriver, new RetryTimer(VpnDriverRetrySeconds, RetryTimer.Behavior.Inactive),
            siteStatusProvider, _certificateProvider);
    }

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData)
    {
        throw new NotImplementedException();
    }

    public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider)
    {
        return new SitesLogic(siteStatusProvider);
    }

    public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic,
        UserActionLifeCycleLogic userActionLifeCycleLogic)
    {
        throw new NotImplementedException();
    }

    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider)
    {
        throw new NotImplementedException();
    }
}
