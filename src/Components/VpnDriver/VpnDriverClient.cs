/*
 * The driver link is wrapped so that its events are forwarded and only needed deploys are sent.
 * The wanted and the deployed site configurations are kept as JSON strings, guarded by one lock.
 * SynchronizeSiteConfig sends only when the two differ. A status change that is not Connected
 * clears the deployed string, so the next synchronization deploys again. Close undeploys before
 * closing the link.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// The driver service over its link: deploys a site config only when it differs from the one
/// deployed, undeploys when it has no sites, and carries the gateways' control channels. What the
/// driver holds is forgotten whenever the link goes down, so a new link deploys again.
/// </summary>
public class VpnDriverClient : IVpnDriver, IVpnDriverControlChannelCommunication
{
    private readonly VpnDriverCommunication _communication;
    private readonly object _lock = new();
    private bool _connected;
    /// <summary>
    /// The JSON of the last requested configuration; null means no sites, or that Close has run.
    /// </summary>
    private string _wanted;
    /// <summary>
    /// The JSON last sent to the driver; null means nothing is deployed.
    /// </summary>
    private string _deployed;

    public VpnDriverClient(VpnDriverCommunication communication)
    {
        _communication = communication;
        // The link's events are forwarded to this object's events once, in the constructor; the
        // null-conditional invoke means having no subscriber is allowed.
        _communication.OnSiteStatusChanged += (sites, ip4, ip6) => OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        _communication.OnError += (code, message) => OnError?.Invoke(code, message);
        // Status changes go through HandleStatusChanged, so the deployment record is reset before
        // subscribers hear of it.
        _communication.OnStatusChanged += HandleStatusChanged;
        _communication.OnNetworkIdleStatusReceived += secondsIdle => OnNetworkIdleStatus?.Invoke(secondsIdle);
        _communication.OnSendToMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
        _communication.OnSendToErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
    }

    public string DriverName => "VPN Driver";

    public bool Connected => _connected;

    /// <summary>
    /// For example, if sites are wanted and the link has just dropped, null differs from the wanted
    /// JSON, so this is true. When both are null, it is false.
    /// </summary>
    public bool OutOfSync
    {
        get
        {
            lock (_lock)
            {
                return _wanted != _deployed;
            }
        }
    }

    public event SiteStatusChangedDelegate OnSiteStatusChanged;

    public event ErrorDelegate OnError;

    public event Action<bool> OnConnectionChanged;

    public event Action<uint> OnNetworkIdleStatus;

    public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

    public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    public void Connect()
    {
        _communication.Connect();
    }

    /// <summary>
    /// Undeploys what was deployed (a lost link only logged), then closes the link.
    /// </summary>
    public void Close()
    {
        bool deployed;
        lock (_lock)
        {
            deployed = _deployed != null;
            _wanted = null;
        }

        // An undeploy is sent only when something is deployed and the link is up.
        if (deployed && _connected)
        {
            try
            {
                _communication.UnDeploy();
            }
            catch (System.IO.IOException exception)
            {
                Log.Warn($"Undeploy failed: {exception.Message}");
            }
        }

        _communication.Close();
    }

    public void SetLogLevel(LogLevel logLevel)
    {
        _communication.SetLogLevel(logLevel);
    }

    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        // Zero sites maps to null, which means undeploy. Otherwise, equal JSON means an equal
        // configuration. Passing the same configuration twice returns early the second time, with
        // nothing sent.
        string wanted = siteConfig.Sites.Count == 0 ? null : siteConfig.ToJson();
        lock (_lock)
        {
            _wanted = wanted;
            if (_wanted == _deployed)
            {
                return;
            }
        }

        // The send happens outside the lock. If it throws, _deployed keeps its old value, so a
        // later call tries again.
        if (wanted == null)
        {
            Log.Info("No sites left, undeploying.");
            _communication.UnDeploy();
        }
        else
        {
            Log.Info($"Deploying {siteConfig.Sites.Count} site(s).");
            _communication.Deploy(siteConfig);
        }

        lock (_lock)
        {
            // The deployed string is recorded only after the send has returned.
            _deployed = wanted;
        }
    }

    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways)
    {
        foreach (DisconnectedGateway disconnectedGateway in disconnectedGateways)
        {
            _communication.Disconnect(disconnectedGateway);
        }
    }

    public void LogExtraInfo()
    {
        _communication.LogExtraInfo();
    }

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
    {
        _communication.SendToMessage(contract);
    }

    private void HandleStatusChanged(VpnDriverCommunicationStatus status)
    {
        // Any status other than Connected counts as down.
        bool connected = status == VpnDriverCommunicationStatus.Connected;
        if (!connected)
        {
            lock (_lock)
            {
                // The driver forgets its deployment when the link drops, so clearing this makes
                // the next synchronization deploy again.
                _deployed = null;
            }
        }

        // The flag is set before the event, so handlers already see the new value of Connected.
        _connected = connected;
        OnConnectionChanged?.Invoke(connected);
    }
}
