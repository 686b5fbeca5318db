using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The local tunnel driver as VpnDriverLogic drives it.
/// </summary>
public interface IVpnDriver
{
    string DriverName { get; }

    bool Connected { get; }

    /// <summary>
    /// True while the deployed site config differs from the last one given.
    /// </summary>
    bool OutOfSync { get; }

    event SiteStatusChangedDelegate OnSiteStatusChanged;

    event ErrorDelegate OnError;

    event Action<bool> OnConnectionChanged;

    event Action<uint> OnNetworkIdleStatus;

    void Connect();

    void Close();

    void SetLogLevel(LogLevel logLevel);

    void SynchronizeSiteConfig(SiteConfig siteConfig);

    void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways);

    void LogExtraInfo();
}
