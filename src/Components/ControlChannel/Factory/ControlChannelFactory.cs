using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

/// <summary>
/// Holds what one gateway's control channel is built from: the link to the site through the
/// driver, and the receivers of what the gateway sends.
/// </summary>
public class ControlChannelFactory
{
    private readonly int _apiVersion;
    private readonly string _siteId;
    private readonly string _gatewayName;
    private readonly string _debugName;
    private readonly ITextMessageCommunicationFactory _communicationFactory;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly ClientAppSource _clientAppSource;
    private readonly LogPackageHandler _logPackageHandler;

    public ControlChannelFactory(int apiVersion, string siteId, string gatewayName, string debugName, ITextMessageCommunicationFactory communicationFactory, IRemedyConsumer remedyConsumer, ISiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
    {
        _apiVersion = apiVersion;
        _siteId = siteId;
        _gatewayName = gatewayName;
        _debugName = debugName;
        _communicationFactory = communicationFactory;
        _remedyConsumer = remedyConsumer;
        _siteStatusProvider = siteStatusProvider;
        _tokenProvider = tokenProvider;
        _clientAppSource = clientAppSource;
        _logPackageHandler = logPackageHandler;
    }

    /// <summary>
    /// A new channel over a new link to the site. The gateway's events go to a receiver of this
    /// site, and a driver report of the site down forces the gateway logic to reconnect.
    /// </summary>
    public ControlChannelClient Create(IGatewayLogic gatewayLogic)
    {
        Log.Info(_debugName.CreateCallerLog($"Opening the control channel to '{_gatewayName}' (API version {_apiVersion})."));
        var receiver = new ControlChannelReceiver(_siteId, _debugName, _remedyConsumer, _tokenProvider, _clientAppSource, _logPackageHandler);
        return new ControlChannelClient(_debugName, _communicationFactory.Create(_siteId), new ControlChannelClientRpcService(receiver),
            new ControlChannelStatusProvider(_siteId, _debugName, gatewayLogic, _siteStatusProvider), new ControlChannelRequestHandler(_debugName));
    }
}
