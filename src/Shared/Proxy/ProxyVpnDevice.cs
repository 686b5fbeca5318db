/*
 * Runs a native local HTTP proxy through SdpProxyWrapper and registers each connected site of a
 * VPN deployment as a gateway that the proxy can route through. The constructor configures the
 * native proxy from the OS proxy settings and starts its run loop on a background thread. Deploy
 * or Restart then calls Redeploy, which starts one ConnectSite thread per site through
 * ReconnectSite and waits until a site registers. Native code calls back into static handlers for
 * control packets, gateway closes, logs, errors and PAC URL changes, and uses GCHandle pointers to
 * find the site or device. _redeploying, guarded by _redeployLock, keeps deploys and restarts from
 * overlapping, and clearing _keepConnecting in Logout stops the connect loops.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Shared.Proxy;

public class ProxyVpnDevice : Shared.Vpn.IVpnDevice
{
    public ProxyVpnDevice(IProxyAutoConfig? proxyAutoConfig = null, string listenHost = "localhost",
        ushort listenPort = 3128,
        ushort listenPacScriptPort = 3198,
        sbyte maxListenPorts = 10)
    {
        // The handle pins no memory; it only gives native code a pointer-sized token for this
        // device, passed as the error callback's parameter.
        GCHandle handle = GCHandle.Alloc(this);
        _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
        SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
        // Gives a starting port and a count, so with the defaults the native proxy may listen on
        // 3128 and on up to 10 ports from there.
        SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
        // The current managed log level is sent as an int, and ProxyLog maps it back when native
        // code logs.
        SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Debug.Log.Level);
        SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(handle));
        SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
        _proxyRunning = false;
        _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
        _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();
        if (_currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":") &&
            _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
        {
            _currentOsProxyConfig.AutoConfigUrl = "";
            _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
            _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
        }

        // The PAC script is read after any stale proxy URL has been cleared, so the native proxy
        // gets the user's own script, or an empty one.
        _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
        SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

        // An upstream default proxy is set only when the HTTP proxy is enabled and it is the only
        // proxy configured, for example server proxy.corp and port 8080 give "proxy.corp:8080".
        if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
        {
            Debug.Log.Info(
                "Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" +
                _currentOsProxyConfig.HttpProxy.Port);
            SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr,
                _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
        }

        if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
        {
            // ProxyOverride is a semicolon-separated list. The "<local>" marker is skipped, and
            // every other entry is passed to the native proxy as a no-proxy regular expression.
            foreach (string re in _currentOsProxyConfig.ProxyOverride.Split(';'))
            {
                if (re == @"<local>")
                {
                    continue;
                }

                Debug.Log.Info("Not using any proxy for hostnames or IPs matching: " + re);
                SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, re);
            }
        }

        Debug.Log.Info("Running Evsatix Sdp Proxy");
        // A background thread, so it does not keep the process alive. SdpProxyLoop blocks inside
        // the native run call until sdp_proxy_stop is called.
        _sdpProxyThread = new Thread(SdpProxyLoop)
        {
            IsBackground = true
        };
        _sdpProxyThread.Start();
    }

    /// <summary>
    /// Stops and frees the native proxy only while its loop is running. It waits for the loop
    /// thread to return before freeing, so that thread never runs on a freed pointer.
    /// </summary>
    ~ProxyVpnDevice()
    {
        if (_proxyRunning && _proxyPtr != IntPtr.Zero)
        {
            Debug.Log.Info("Stopping SdpProxy Loop Thread.");
            SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
            Debug.Log.Info("Waiting for SdpProxy loop thread to stop.");
            _sdpProxyThread.Join();
            SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
            Debug.Log.Info("SdpProxy loop thread stopped.");
        }
    }

    public string Ip6 => _ip6;

    public string Ip4 => _ip4;

    /// <summary>
    /// True while Deploy or Restart holds the redeploy flag. VpnProxySiteClose reads it and does
    /// not reconnect a site during that time.
    /// </summary>
    public bool IsRedeploying => _redeploying;

    public void Connect()
    {
    }

    private Vpn.VpnDeployment? _vpnDeployment;
    private bool _redeploying;

    /// <summary>
    /// Native proxy instance created in the constructor and used by every wrapper call in this
    /// class.
    /// </summary>
    private readonly IntPtr _proxyPtr;
    private readonly Thread _sdpProxyThread;
    /// <summary>
    /// Set and cleared by SdpProxyLoop, and read by the finalizer to decide whether a stop, join
    /// and free are needed.
    /// </summary>
    private bool _proxyRunning;

    /// <summary>
    /// These delegates are passed to native code as function pointers. They are held in static
    /// fields so they stay reachable for as long as native code may call them.
    /// </summary>
    private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
    private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
    private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
    private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
    private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;

    /// <summary>
    /// Static, as are the two fields below, because the static ProxyPacUpdated callback reads them.
    /// The instance is assigned in the constructor.
    /// </summary>
    private static IProxyAutoConfig _proxyAutoConfig;

    /// <summary>
    /// OS proxy settings captured at construction. Logout restores them unless policy says to keep
    /// the policy PAC URL.
    /// </summary>
    private static OsProxyConfig _currentOsProxyConfig = null;
    /// <summary>
    /// Last PAC URL reported by native code. Redeploy applies it again once PAC updates are
    /// enabled.
    /// </summary>
    private static string _currentPacUrl = string.Empty;
    /// <summary>
    /// True while Redeploy configures DNS and PAC, so PAC URLs reported by native code are recorded
    /// but not yet written to the OS.
    /// </summary>
    private static bool _proxyPacUpdateDisabled = false;

    /// <summary>
    /// Per-site status map sent with OnSiteStatusChanged. It is locked whenever it is read or
    /// changed.
    /// </summary>
    private readonly Client.Logic.Components.Sites.Types.Sites _sites = new();

    /// <summary>
    /// The raw deployment inputs are kept so Deploy can skip an identical call, and _p12 and _ca
    /// are read by ConnectSite. Logout sets all three to null.
    /// </summary>
    private string? _jsonDeployment;
    private string? _p12;
    private string? _ca;

    private string? _ip4;
    private string? _ip6;

    /// <summary>
    /// Sites that have connected and been registered with the native proxy, keyed by site name.
    /// ConnectSite adds an entry only after registration.
    /// </summary>
    private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new();

    // Can't just use lock(_vpnProxySites) when checking both reploying and acquiring _vpnProxySites
    // because the lock(_vpnProxySites) is aquired when the client sppd is shutting down.
    private readonly object _redeployLock = new();

    public event OnProxySiteStatusChangedDelegate? OnSiteStatusChanged;
    public event OnProxyControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event OnProxyControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

    private readonly string _currentPacScript = string.Empty;
    /// <summary>
    /// PAC script last pushed from the deployment's policy URL. Redeploy compares against it so an
    /// unchanged script is not pushed again.
    /// </summary>
    private string _enforcePacScript = string.Empty;
    /// <summary>
    /// Volatile because connect threads read it without a lock. Logout clears it to stop
    /// connecting, and Redeploy sets it again.
    /// </summary>
    private volatile bool _keepConnecting = true;
    private const string _debugName = "VPN Proxy Device";

    /// <summary>
    /// Native callback for a control packet on a gateway. param is the site GCHandle made in
    /// ConnectSite. The len bytes are copied out of the native buffer into a managed array before
    /// the site handles them.
    /// </summary>
    protected static void VpnProxySiteHandlerControlPacket(long id, nint buf, int len, nint param)
    {
        GCHandle handle = GCHandle.FromIntPtr(param);
        VpnProxySite site = (VpnProxySite)handle.Target;
        Debug.Log.Debug($"Vpn Control Packet Received on site: '{site.Name}' ControlPacketLen: {len}");
        byte[] pkt = new byte[len];
        Marshal.Copy(buf, pkt, 0, len);
        site.HandleControlPacket(pkt, len, true);
    }

    /// <summary>
    /// Native callback when a gateway closes. param is the device GCHandle made in ConnectSite, and
    /// id is the gateway id from sdp_proxy_add_gateway. A close during a deploy or restart, or for
    /// an id that is no longer registered, is ignored.
    /// </summary>
    protected static void VpnProxySiteClose(long id, nint param)
    {
        if (param != IntPtr.Zero)
        {
            GCHandle handle = GCHandle.FromIntPtr(param);
            ProxyVpnDevice proxy = (ProxyVpnDevice)handle.Target;
            VpnProxySite? site = proxy.GetProxySiteByVpnId(id);
            if (!proxy.IsRedeploying && site != null)
            {
                Debug.Log.Info("Vpn Site '" + site.Name + "' closed. Reconnecting.");
                // Marks the site down before reconnecting so listeners see the outage.
                // ReconnectSite then unregisters the old gateway id and starts a new connect
                // thread.
                proxy.SetSiteStatus(site.Name, "", "", "", Vpn.VpnSiteStatus.Down, Vpn.VpnErrorCode.None);
                proxy.ReconnectSite(site);
            }
        }
    }

    protected static void ProxyError(string message, IntPtr param)
    {
        Debug.Log.Error(Extensions.LogExtensions.CreateCallerLog(_debugName, "Error: " + message));
    }

    /// <summary>
    /// Maps the native log level back to Debug.LogLevel and logs at that level. A null message
    /// becomes empty, and any unknown level is logged as a warning.
    /// </summary>
    protected static void ProxyLog(string message, int level)
    {
        switch ((Debug.LogLevel)level)
        {
            case Debug.LogLevel.Debug:
                Debug.Log.Debug(Extensions.LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                break;
            case Debug.LogLevel.Dump:
                Debug.Log.Dump(Extensions.LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                break;
            case Debug.LogLevel.Error:
                Debug.Log.Error(Extensions.LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                break;
            case Debug.LogLevel.Fatal:
                Debug.Log.Fatal(Extensions.LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                break;
            case Debug.LogLevel.Info:
                Debug.Log.Info(Extensions.LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                break;
            case Debug.LogLevel.Trace:
                Debug.Log.Trace(Extensions.LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                break;
            case Debug.LogLevel.Warn:
                Debug.Log.Warn(Extensions.LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                break;
            default:
                Debug.Log.Warn(Extensions.LogExtensions.CreateCallerLog(_debugName, "Invalid Log Level. Message: " + message));
                break;
        }
    }

    /// <summary>
    /// Static callback for a new PAC URL from native code. An empty URL is ignored. A non-empty one
    /// is always recorded, but it is written to the per-user OS settings only while updates are not
    /// suspended by Redeploy.
    /// </summary>
    protected static void ProxyPacUpdated(string pacurl)
    {
        if (!string.IsNullOrEmpty(pacurl))
        {
            _currentPacUrl = pacurl;
            if (!_proxyPacUpdateDisabled)
            {
                Debug.Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                OsProxyConfig proxyConfig = new OsProxyConfig
                {
                    AutoConfigUrl = pacurl,
                    IsAutoConfigUrlEnabled = true
                };
                _proxyAutoConfig.SetOsProxyConfig(proxyConfig);
            }
        }
    }

    /// <summary>
    /// Linear search under the map lock. It returns null when no registered site has that gateway
    /// id.
    /// </summary>
    public VpnProxySite? GetProxySiteByVpnId(long id)
    {
        lock (_vpnProxySites)
        {
            foreach (var kvp in _vpnProxySites)
            {
                if (kvp.Value.ProxySiteId == id)
                {
                    return kvp.Value;
                }
            }
        }

        return null;
    }

    public bool WritePacket(byte[] pkt, int len)
    {
        Debug.Log.Info("WritePacket: Do Nothing");
        return true;
    }

    /// <summary>
    /// Does nothing before a deployment exists. ConvertToSiteStatus may give several site-name and
    /// status pairs for one call. Each is merged into _sites, and the event is raised while _sites
    /// is still locked.
    /// </summary>
    public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp,
        Vpn.VpnSiteStatus status,
        Vpn.VpnErrorCode vpnErrorCode, string? natMode = null)
    {
        if (_vpnDeployment == null)
        {
            return;
        }

        Debug.Log.Info($"Update Site Status '{site}' - Status: {status}");
        lock (_sites)
        {
            var siteUpdates = Vpn.SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp,
                status, vpnErrorCode, natMode);
            foreach (var (siteName, siteStatus) in siteUpdates)
            {
                _sites.Statuses[siteName] = siteStatus;
            }

            OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
        }
    }

    /// <summary>
    /// A null argument is logged and ignored. The call is also a no-op when the same three strings
    /// are already deployed, or when the parsed deployment equals the current one. Only then does
    /// the redeploy flag get taken.
    /// </summary>
    public void Deploy(string deploymentJson, string p12, string ca)
    {
        if (deploymentJson == null || p12 == null || ca == null)
        {
            Debug.Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
            return;
        }

        if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
        {
            return;
        }

        Vpn.VpnDeployment deployment = Utility.Json.Serializer.ToObject<Vpn.VpnDeployment>(deploymentJson)!;
        if (deployment.Equals(_vpnDeployment))
        {
            return;
        }

        // Setting _redeploying makes Restart back off and keeps VpnProxySiteClose from
        // reconnecting. A deploy or restart already running is waited for first. The finally
        // resets it even if Redeploy throws.
        lock (_redeployLock)
        {
            while (_redeploying)
            {
                Monitor.Wait(_redeployLock);
            }

            _redeploying = true;
        }

        try
        {
            // Credentials and deployment are stored before Redeploy because ConnectSite threads
            // read _p12, _ca and _vpnDeployment.
            _p12 = p12;
            _ca = ca;
            _jsonDeployment = deploymentJson;
            _vpnDeployment = deployment;
            Redeploy();
        }
        finally
        {
            lock (_redeployLock)
            {
                _redeploying = false;
                Monitor.PulseAll(_redeployLock);
            }
        }
    }

    public void SendToServer(Client.Logic.Components.VpnDriver.Contracts.VpnDriverControlChannelMessageContract contract)
    {
        // Masks token values for the log only, for example "claimsToken":"abc" becomes
        // "claimsToken":"*". The message actually sent is serialized again from contract.Message.
        string redactedMessage = System.Text.RegularExpressions.Regex.Replace(
            Utility.Json.Serializer.ToJson(contract),
            @"""(claimsToken|entitlementToken|untrustedClaimsToken)""[^""]*""[^""]*""",
            @"""$1"":""*""");

        bool result = false;
        
        // This locks the deployment's site list, the same object Logout locks while logging sites
        // out, so a send does not overlap that teardown. contract.SiteId is used as the site-name
        // key. Without a deployment or a registered site of that name nothing is sent.
        Vpn.VpnDeployment? deployment = _vpnDeployment;
        lock((object?)deployment?.Sites ?? _vpnProxySites){
            if (_vpnProxySites.TryGetValue(contract.SiteId, out VpnProxySite? site))
            {
                Debug.Log.Debug($"SendToServer / {site.Name} : {redactedMessage}");
                result = site.SendTo(Utility.Json.Serializer.ToJson(contract.Message));
            }
        }

        // The error event fires when there is no registered site for contract.SiteId or when the
        // site's SendTo returns false.
        if (!result)
        {
            OnControlChannelErrorReceived?.Invoke(contract.SiteId);
        }
    }

    /// <summary>
    /// Parses a reply from a site into a JsonNode and passes it to OnControlChannelMessageReceived.
    /// </summary>
    public void SendTo(string site, string msg)
    {
        Debug.Log.Debug("SendTo reply " + msg);
        System.Text.Json.Nodes.JsonNode node = Utility.Json.Serializer.ToObject<System.Text.Json.Nodes.JsonNode>(msg)!;
        OnControlChannelMessageReceived?.Invoke(site, node);
    }

    /// <summary>
    /// Unlike Deploy, a restart does not wait when another deploy or restart is running; it returns
    /// at once. The work runs on its own thread, so the caller does not block.
    /// </summary>
    public void Restart()
    {
        Debug.Log.Info("Restarting connection with all sites");
        lock (_redeployLock)
        {
            if (_redeploying)
            {
                return;
            }

            _redeploying = true;
        }

        Thread restartThread = new Thread(() =>
        {
            try
            {
                // With undeploy false, Logout only logs, so the deployment, credentials and
                // statuses are kept. Redeploy(false) then resets the native proxy, closes the old
                // tunnels and reconnects every site while keeping the existing status entries.
                Logout(false);
                Thread.Sleep(1000);
                Redeploy(false);
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                    // Wakes any Deploy blocked in Monitor.Wait on the flag.
                    Monitor.PulseAll(_redeployLock);
                }
            }
        });
        restartThread.Start();
    }

    /// <summary>
    /// With undeploy true and a deployment present, this stops connecting, clears credentials,
    /// unregisters and closes each site, clears statuses and then sets the OS proxy settings.
    /// Otherwise it only logs.
    /// </summary>
    public void Logout(bool undeploy = true)
    {
        Debug.Log.Info($"Logout undeploy={undeploy}");
        if (undeploy && _vpnDeployment != null)
        {
            Vpn.VpnDeployment deployment = _vpnDeployment;
            // Clearing _keepConnecting under the map lock works with the check in ConnectSite. A
            // site either registered before this point and is torn down below, or sees the flag
            // and unregisters itself.
            lock (_vpnProxySites)
            {
                _keepConnecting = false;
            }

            // Clearing these makes ConnectSite threads that have not yet started abort, and makes
            // SetSiteStatus a no-op.
            _vpnDeployment = null;
            _p12 = null;
            _ca = null;
            _jsonDeployment = null;
            _ip4 = null;
            _ip6 = null;

            lock (deployment?.Sites)
            {
                Debug.Log.Debug("Sites Logout");
                foreach (Vpn.VpnSite site in deployment?.Sites ?? new())
                {
                    if (_vpnProxySites.ContainsKey(site.Name))
                    {
                        VpnProxySite? proxySite = _vpnProxySites[site.Name];
                        if (proxySite != null)
                        {
                            Debug.Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");
                            // The gateway is removed from the native proxy first, with a 500 ms
                            // pause, before the site logs out and its tunnel is closed.
                            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxySite.ProxySiteId);
                            Thread.Sleep(500);
                            proxySite.Logout();
                            proxySite.CloseTunnel(true);
                        }
                    }
                }
            }

            MarkAllSitesDown();

            // The locks are taken in the order _sites then _vpnProxySites.
            lock (_sites)
            {
                _sites.Statuses.Clear();
                lock (_vpnProxySites)
                {
                    _vpnProxySites.Clear();
                }
            }

            // When the deployment asks to persist its PAC URL, that URL stays in the OS settings
            // after logout. Otherwise the settings captured at construction are restored.
            if (deployment.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(deployment.ProxyAutoConfigUrl))
            {
                Debug.Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" +
                               deployment.ProxyAutoConfigUrl + "'");
                
                OsProxyConfig proxyConfig = new OsProxyConfig
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = deployment.ProxyAutoConfigUrl
                };
                _proxyAutoConfig.SetOsProxyConfig(proxyConfig);
            }
            else
            {
                Debug.Log.Info("Restoring OS Proxy Settings.");
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }
        }

        Debug.Log.Info("Logout finished");
    }

    /// <summary>
    /// Keeps every site entry but clears its host, IP and NAT mode, sets it to "disconnected" with
    /// no error code, and publishes the result once.
    /// </summary>
    private void MarkAllSitesDown()
    {
        lock (_sites)
        {
            // If we have a session disconnect for some reason, mark all sites down.
            foreach (var site in _sites.Statuses)
            {
                site.Value.Host = null;
                site.Value.Ip = null;
                site.Value.NatMode = null;
                site.Value.Status = "disconnected";
                site.Value.VpnErrorCode = Vpn.VpnErrorCode.None;
            }

            OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
        }
    }

    /// <summary>
    /// Called only while the redeploy flag is held. newSites true rebuilds _sites with one empty
    /// status per deployment site, and false keeps the existing entries.
    /// </summary>
    private void Redeploy(bool newSites = true)
    {
        if (_vpnDeployment == null)
        {
            Debug.Log.Warn("Deploy nothing");
            return;
        }

        lock (_sites)
        {
            if (newSites)
            {
                _sites.Statuses.Clear();
                foreach (Vpn.VpnSite site in _vpnDeployment.Sites)
                {
                    _sites.Statuses[site.Name] = new Client.Logic.Components.Sites.Types.SiteStatus();
                }
            }
        }

        Debug.Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

        string? ip4 = null;
        string? ip6 = null;

        // Turned on again here because a Logout may have cleared it earlier.
        _keepConnecting = true;

        // Reset SdpProxy if sites are already deployed, and close their tunnels
        if (_vpnProxySites.Count > 0)
        {
            // Sites from an earlier deploy are dropped from the native proxy in one reset. Their
            // tunnels are closed and the map is emptied before new connect threads start.
            SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
            foreach (VpnProxySite proxySite in _vpnProxySites.Values)
            {
                proxySite.CloseTunnel(false);
            }

            _vpnProxySites.Clear();
        }

        foreach (var site in _vpnDeployment.Sites)
        {
            // The device addresses come from the first site that has a non-null Ip4 or Ip6, and
            // later sites do not change them.
            ip4 ??= site.Ip4;
            ip6 ??= site.Ip6;
            Debug.Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");

            VpnProxySite vpnProxySite = new VpnProxySite(site, this);
            ReconnectSite(vpnProxySite);

            _ip4 = ip4;
            _ip6 = ip6;
        }

        Debug.Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

        // Suspends OS PAC updates until DNS and PAC setup below is done. ProxyPacUpdated still
        // records any URL reported meanwhile.
        _proxyPacUpdateDisabled = true;

        // Blocks, polling every 500 ms, until at least one site has connected and registered, a
        // Logout stops the connecting, or 30 s (as long as one connect attempt may take) have passed.
        bool wait = true;
        int waited = 0;
        do
        {
            lock (_vpnProxySites)
            {
                wait = _vpnProxySites.Count == 0;
            }

            Thread.Sleep(500);
            waited += 500;
        } while (wait && _keepConnecting && waited < 30000);

        // A Logout during the wait has cleared the deployment, so setup stops here and PAC updates
        // are allowed again.
        if (_vpnDeployment == null)
        {
            _proxyPacUpdateDisabled = false;
            return;
        }

        bool isDnsSet = false;
        bool isDnsDomainSet = false;
        List<string> dnsServersI = new();
        List<string> dnsDomainsI = new();

        // Only IPv4 servers, those with no ':', are added, and only when the deployment gave an
        // IPv4 address.
        foreach (string dnsServer in _vpnDeployment.DnsServers ?? new())
        {
            if (dnsServer.IndexOf(':') == -1)
            {
                if (_ip4 != null)
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                    dnsServersI.Add(dnsServer);
                    Debug.Log.Info("Default DNS Server: " + dnsServer);
                }
            }
        }

        foreach (string dnsDomain in _vpnDeployment.SearchDomains ?? new())
        {
            string dnsServerI = string.Empty;
            string dnsDomainI = dnsDomain;

            if (dnsDomain.StartsWith("dns.server."))
            {
                isDnsSet = true;
                int startIndex = "dns.server.".Length;

                if (dnsDomain.IndexOf(':', startIndex) == -1)
                {
                    int dotCount = 0;
                    int dotIndex = startIndex;
                    while (dotCount < 4 && (dotIndex = dnsDomain.IndexOf('.', dotIndex + 1)) != -1)
                    {
                        dotCount++;
                    }

                    dnsDomainI = dnsDomain.Substring(dotIndex + 1);
                    dnsServerI = dnsDomain.Substring(startIndex, dotIndex - startIndex);
                    // dnsDomainsI collects the whole encoded entry, not only the domain part, and
                    // it is later passed to the DNS rewriter.
                    dnsDomainsI.Add(dnsDomain);
                }
                else
                {
                    // Here the server text holds a ':', so it is taken as IPv6 and ends at the
                    // next dot. For example "dns.server.fd00::53.corp" gives server "fd00::53" and
                    // domain "corp". With no dot left, the entry is logged and skipped.
                    int nextDot = dnsDomain.IndexOf('.', startIndex);
                    if (nextDot != -1)
                    {
                        dnsDomainI = dnsDomain.Substring(nextDot + 1);
                        dnsServerI = dnsDomain.Substring(startIndex, nextDot - startIndex);
                        dnsDomainsI.Add(dnsDomain);
                    }
                    else
                    {
                        dnsDomainI = string.Empty;
                        Debug.Log.Warn("Invalid DNS Search Domain: " + dnsDomain);
                    }
                }
            }

            if (dnsDomainI != string.Empty)
            {
                // A "default" domain with a server makes that server a default DNS server and adds
                // no search domain. A "nxdomain" domain with a server is skipped.
                if (dnsDomainI == "default" && dnsServerI != String.Empty)
                {
                    Debug.Log.Info("Found special DNS domain .default");
                    Debug.Log.Info("Default DNS Server: " + dnsServerI);
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServerI);
                    dnsServersI.Add(dnsServerI);
                }
                else if (dnsDomainI == "nxdomain" && dnsServerI != String.Empty)
                {
                    Debug.Log.Info("Skipping special DNS domain .nxdomain");
                }
                else
                {
                    // Every other domain, plain or with a server, becomes a search domain and
                    // marks a search domain as set.
                    isDnsDomainSet = true;
                    SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr,
                        dnsDomainI);
                    if (dnsServerI != string.Empty)
                    {
                        Debug.Log.Info("DNS Server " + dnsServerI + " will be" +
                                       " used for Domain: " +
                                       dnsDomainI);
                    }
                    else
                    {
                        Debug.Log.Info("DNS Domain " + dnsDomainI + " added");
                    }
                }
            }
        }

        // When search domains exist but no default server was added, the fixed fallback server
        // below is used, but only with an IPv4 address.
        if (dnsServersI.Count == 0 & isDnsDomainSet && _ip4 != null)
        {
            Debug.Log.Info("No default DNS Server configured. Using fallback DNS Server: " +
                           _dnsPolicyFallbackServer);
            SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
            dnsServersI.Add(_dnsPolicyFallbackServer);
        }

        string onlyServers = string.Join(",", dnsServersI);
        string onlyDomains = string.Join(",", dnsDomainsI);
        // The rewriter is set up only when at least one "dns.server." entry was seen. It gets
        // comma-separated server and entry lists.
        if (isDnsSet)
        {
            SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, onlyServers, onlyDomains);
        }

        // Done with deployment of Proxy Parameters.
        _proxyPacUpdateDisabled = false;
        // Applies the PAC URL last reported during setup, if there is one.
        ProxyPacUpdated(_currentPacUrl);

        if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
        {
            Debug.Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
            OsProxyConfig proxyConfig = new OsProxyConfig
            {
                IsAutoConfigUrlEnabled = true,
                AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl
            };
            // The script is fetched from the policy URL and pushed to the native proxy only when
            // it differs from the last one pushed.
            string pacFile = proxyConfig.GetProxyAutoConfigScript();
            Debug.Log.Debug("Pac File Content " + pacFile);
            
            if (_enforcePacScript != pacFile)
            {
                SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, pacFile);
                _enforcePacScript = pacFile;
            }
        }
        else
        {
            _enforcePacScript = string.Empty;
        }
    }

    /// <summary>
    /// Does nothing once Logout has stopped connecting. A ProxySiteId other than -1 means the site
    /// is registered, so its gateway is removed, with a 500 ms pause, and its tunnel is closed
    /// before the new attempt.
    /// </summary>
    public void ReconnectSite(VpnProxySite site)
    {
        if(!_keepConnecting)
            return;

        if (site.ProxySiteId != -1)
        {
            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
            Thread.Sleep(500);
            site.ProxySiteId = -1;
            site.CloseTunnel(true);
            Debug.Log.Info("Reconnecting to Site: '" + site.Name + "'");
        }

        // Each attempt runs on its own background thread. The 50 ms pause spaces out the thread
        // starts when Redeploy launches many sites.
        Thread t = new Thread(() => { ConnectSite(site); })
        {
            IsBackground = true
        };
        t.Start();
        Thread.Sleep(50);
    }

    private void ConnectSite(VpnProxySite site)
    {
        // Check if deployment was aborted while we were waiting
        if (_vpnDeployment == null)
        {
            Debug.Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
            return;
        }

        // Check if credentials have been cleared
        string p12 = _p12;
        string ca = _ca;
        if (p12 == null || ca == null)
        {
            Debug.Log.Info("Credentials cleared. Aborting connection to site " + site.Name);
            return;
        }

        int sslRetryCount = 0;
        const int maxSslRetries = 5;
        Vpn.VpnErrorCode connectionResult = Vpn.VpnErrorCode.None;
        while (_keepConnecting)
        {
            connectionResult = site.Connect(p12, ca);
            if (connectionResult == Vpn.VpnErrorCode.None)
            {
                Debug.Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
                // The two handles become the callback parameters: the site for control packets and
                // this device for closes. sdp_proxy_add_gateway returns the id later used for
                // routes and unregistering.
                GCHandle siteHandle = GCHandle.Alloc(site);
                GCHandle proxyHandle = GCHandle.Alloc(this);
                site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(
                    _proxyPtr, site.Name ?? "",
                    site.Ip4 ?? "",
                    site.Ip6 ?? "",
                    site.Tunnel,
                    vpnCtrlCallback, GCHandle.ToIntPtr(siteHandle),
                    vpnCloseCallback, GCHandle.ToIntPtr(proxyHandle));
                Debug.Log.Info("Site '" + site.Name + "' registered in SdpProxy");

                // Redeploy polls this map, so adding to it ends the wait there. A Logout that ran
                // during the connect has already torn the sites down, so this one is taken back.
                lock (_vpnProxySites)
                {
                    if (!_keepConnecting)
                    {
                        SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                        site.CloseTunnel(false);
                        return;
                    }

                    _vpnProxySites[site.Name] = site;
                }

                Debug.Log.Info("Registering routes for '" + site.Name + "'");
                foreach (string route in site.Routes)
                {
                    string[] routeparts = route.Split('/');
                    if (routeparts[0].IndexOf(':') == -1 && site.Ip4 != null ||
                        routeparts[0].IndexOf(':') != -1 && site.Ip6 != null)
                    {
                        AddSiteRoute(site.ProxySiteId, route);
                        Debug.Log.Debug("Site '" + site.Name + "' Static route: " + route);
                    }
                }

                foreach (string route in site.ExcludedRoutes)
                {
                    string[] routeparts = route.Split('/');
                    if (routeparts[0].IndexOf(':') == -1 && site.Ip4 != null ||
                        routeparts[0].IndexOf(':') != -1 && site.Ip6 != null)
                    {
                        AddSiteExcludedRoute(site.ProxySiteId, route);
                        Debug.Log.Debug("Site '" + site.Name + "' Excluded route: " + route);
                    }
                }

                foreach (string route in site.DynamicRoutes)
                {
                    string[] routeparts = route.Split('/');
                    if (routeparts[0].IndexOf(':') == -1 && site.Ip4 != null ||
                        routeparts[0].IndexOf(':') != -1 && site.Ip6 != null)
                    {
                        AddSiteRoute(site.ProxySiteId, route);
                        Debug.Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                    }
                }

                break;
            }
            else if (connectionResult == Vpn.VpnErrorCode.BadClientCertificate ||
                     connectionResult == Vpn.VpnErrorCode.BadServerCertificate ||
                     connectionResult == Vpn.VpnErrorCode.BadCACertificate ||
                     connectionResult == Vpn.VpnErrorCode.ServerNameError ||
                     connectionResult == Vpn.VpnErrorCode.CrlMissing ||
                     connectionResult == Vpn.VpnErrorCode.CrlCertRevoked)
            {
                sslRetryCount++;
                
                if (sslRetryCount <= maxSslRetries)
                {
                    Debug.Log.Warn($"SSL Error ({connectionResult}) while connecting with site. Certificate errors can be caused by expired certificates, clock skew or network issues. Retrying connection. Attempt {sslRetryCount}/{maxSslRetries}");
                    if (!SleepWithCancellation(5000))
                        return;
                }
                else
                {
                    Debug.Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                    SetSiteStatus(site.Name, null, null, null, Vpn.VpnSiteStatus.Down, connectionResult);
                    return;
                }
            }
            else
            {
                // Regular connection error - normal retry with sleep
                if (!SleepWithCancellation(2000))
                    return;
            }
        }
    }

    public void AddSiteRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            string[] ipMask = route.Split('/');
            Debug.Log.Debug($"Adding route {route} through site {siteId}");
            SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, ipMask[0], ipMask[1], siteId);
        }
    }
    
    public void AddSiteExcludedRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            string[] ipMask = route.Split('/');
            Debug.Log.Debug($"Adding Excluded route {route} through site {siteId}");
            SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, ipMask[0], ipMask[1], siteId);
        }
    }
    
    public void RemoveSiteRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            string[] ipMask = route.Split('/');
            Debug.Log.Debug($"Removing route {route} from site {siteId}");
            SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, ipMask[0], ipMask[1], siteId);
        }
    }
    
    public void RemoveSiteExcludedRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            string[] ipMask = route.Split('/');
            Debug.Log.Debug($"Removing Excluded route {route} from site {siteId}");
            SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, ipMask[0], ipMask[1], siteId);
        }
    }

    /// <summary>
    /// Blocks in the native run loop until sdp_proxy_stop is called. A nonzero return throws on the
    /// loop thread.
    /// </summary>
    private void SdpProxyLoop()
    {
        _proxyRunning = true;
        if (_proxyPtr != IntPtr.Zero)
        {
            if (SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
            {
                throw new ApplicationException("SdpProxy Aborted!");
            }
        }

        _proxyRunning = false;
    }

    /// <summary>
    /// Sleeps in slices of at most 100 ms so a Logout is noticed quickly. For example 5000 ms is 50
    /// slices. It returns false if connecting was stopped, so the caller ends its retry loop.
    /// </summary>
    private bool SleepWithCancellation(int milliseconds)
    {
        while (milliseconds > 0 && _keepConnecting)
        {
            int sleepTime = Math.Min(100, milliseconds);
            Thread.Sleep(sleepTime);
            milliseconds -= sleepTime;
        }
        return _keepConnecting;
    }
    
    /// <summary>
    /// DNS server used when search domains exist but no default server was configured.
    /// </summary>
    private const string _dnsPolicyFallbackServer = "169.254.254.169";
}
