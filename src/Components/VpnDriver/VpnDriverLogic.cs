/*
 * Keeps the connection to the VPN driver in step with the site state, driven by periodic Process
 * calls that run only when a retry timer has expired. Each run connects once prerequisites are
 * fulfilled, pushes the log level and synchronizes the site config. When prerequisites lapse it
 * closes the connection. It also applies site updates from the driver and reports disconnected
 * gateways. Driver events hand their site updates to Process through _updatedSites under a lock on
 * the site status provider. Events are ignored while the session is suspended. Status tells the
 * caller whether more work is pending (Working) or not (Idle).
 */
using System;
using System.IO;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Exceptions;
using Shared.Debug;
using Shared.Extensions;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverLogic
    {
        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

        public delegate void VpnDriverSettingsChangedDelegate(bool connected, string ipV4, string ipV6);

        public event VpnDriverSettingsChangedDelegate OnVpnStatusUpdated;

        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

        public LogicStatus Status { get; private set; }

        /// <summary>
        /// The timer starts Inactive. Status starts as Working.
        /// </summary>
        public VpnDriverLogic(IVpnDriver vpnDriver, RetryTimer reconnectRetryTimer,
            ISiteStatusProvider siteStatusProvider, ICertificateProvider certificateProvider)
        {
            Status = LogicStatus.Working;
            _debugName = vpnDriver.DriverName;
            _vpnDriver = vpnDriver;
            _vpnDriverReconnectRetryTimer = reconnectRetryTimer;
            _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
            _siteStatusProvider = siteStatusProvider;
            _certificateProvider = certificateProvider;

            // VPN driver.
            _vpnDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
            _vpnDriver.OnError += HandleError;
            _vpnDriver.OnConnectionChanged += VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;

            // Site config provider.
            _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;

            // Logger.
            Log.OnLogLevelChanged += HandleLogLevelChanged;
        }

        /// <summary>
        /// Every handler subscribed in the constructor is removed before the driver is closed, so
        /// the close raises no callbacks into this instance.
        /// </summary>
        public void Dispose()
        {
            _vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
            _vpnDriver.OnError -= HandleError;
            _vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;

            _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged -= HandleLogLevelChanged;

            Log.Info(_debugName.CreateCallerLog("Closing connection."));
            _vpnDriver.Close();
        }

        /// <summary>
        /// Status is Working again on every call and becomes Idle only after a successful run while
        /// the driver is not OutOfSync.
        /// </summary>
        public void Process(Time currentTime)
        {
            Status = LogicStatus.Working;
            if (!_vpnDriverReconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // The timer is rearmed with Normal behavior before any work. A run that throws
                // therefore leaves it armed for a retry, and only success switches it to Inactive.
                _vpnDriverReconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

                if (ProcessInternal())
                {
                    _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;

                    if (!_vpnDriver.OutOfSync)
                    {
                        Status = LogicStatus.Idle;
                    }
                }
            }
            catch (IOException exception)
            {
                // IO, RPC and driver-operation failures are only logged and retried when the timer
                // expires.
                Log.Error(_debugName.CreateCallerLog($"Connection failed. Reason '{exception.Message}'."));
            }
            catch (RpcException exception)
            {
                Log.Debug(_debugName.CreateCallerLog($"Unexpected RPC error received. Error '{exception.RpcError}'."));
            }
            catch (OperationFailedException exception)
            {
                Log.Warn(_debugName.CreateCallerLog($"Driver operation failed. Reason '{exception.Message}'."));
            }
            catch (FormatException exception)
            {
                // Format and NotImplemented errors are treated as an incompatible driver API and
                // escape to the caller instead of being retried.
                throw new ApiVersionIncompatibleException(exception.Message, exception);
            }
            catch (NotImplementedException exception)
            {
                throw new ApiVersionIncompatibleException(exception.Message, exception);
            }
        }

        public void LogExtraInfo()
        {
            _vpnDriver.LogExtraInfo();
        }

        /// <summary>
        /// Always returns true; failures are reported only by exceptions, which Process catches.
        /// </summary>
        bool ProcessInternal()
        {
            if (!_vpnDriver.Connected)
            {
                // If the driver is disconnected and prerequisites are unmet, there is nothing to
                // do and the run counts as successful.
                if (!_siteStatusProvider.ArePrerequisitesFulfilled())
                {
                    return true;
                }
                Log.Info(_debugName.CreateCallerLog("Connecting."));
                _vpnDriver.Connect();
                // A fresh connection always gets the current log level pushed below.
                _trySetLogLevel = true;
            }

            if (_trySetLogLevel)
            {
                Log.Info(_debugName.CreateCallerLog($"Setting log level to '{Log.Level}'."));
                _vpnDriver.SetLogLevel(Log.Level);
                // The flag is cleared only after SetLogLevel returns, so a thrown failure makes
                // the next run try again.
                _trySetLogLevel = false;
            }

            if (!_siteStatusProvider.ArePrerequisitesFulfilled())
            {
                // _canUnDeploy makes the close happen once per loss of prerequisites. It is set
                // again only after prerequisites are fulfilled.
                if (_canUnDeploy)
                {
                    Log.Info(_debugName.CreateCallerLog(
                        "Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
                    _vpnDriver.Close();
                    _canUnDeploy = false;
                }
            }
            else
            {
                _canUnDeploy = true;
                // Nothing is synchronized until the provider has a SiteConfig.
                if (_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null)
                {
                    _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
                }
            }
            lock (_siteStatusProvider)
            {
                // Only the newest snapshot from the driver is applied; older ones were replaced
                // when they arrived.
                if (_updatedSites != null)
                {
                    Log.Debug(_debugName.CreateCallerLog("Applying site updates from the driver."));
                    _siteStatusProvider.Sites = _updatedSites;
                    _updatedSites = null;
                }
            }

            var disconnectedSites = _siteStatusProvider.PopDisconnectedSites();
            if (disconnectedSites.Count > 0)
            {
                // Gateways popped from the provider are reported to the driver only when there are
                // any.
                _vpnDriver.GatewayDisconnected(disconnectedSites);
            }
            return true;
        }

        void HandleError(VpnErrorCode code, string message)
        {
            // While suspended, driver errors neither log a warning nor trigger a certificate
            // renewal.
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver error because this session is suspended");
                return;
            }
            Log.Warn(_debugName.CreateCallerLog($"Error: '{code}'. Message: {message}"));

            if (code.IsBadClientCertificate())
            {
                // A pending NextCaCert update is not overridden by the narrower VPN-certificate
                // renewal.
                if (_certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert)
                {
                    Log.Info(_debugName.CreateCallerLog($"Rejected the VPN certificate with '{message}'. Will renew it."));
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
                }
            }
        }

        void HandleNetworkIdleStatus(uint secondsIdle)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring idle timeout update because this session is suspended");
                return;
            }

            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site update because this session is suspended");
                return;
            }

            // _connected starts false and becomes true only through VpnDriverOnConnectionChanged,
            // so updates before the first connected event are dropped.
            if (!_connected)
            {
                Log.Debug("Ignoring site update because driver disconnect is ongoing");
                return;
            }

            var statuses = sites.Statuses.Select((status) => $"{status}");
            var statusesString = string.Join(";", statuses);
            Log.Debug(_debugName.CreateCallerLog("Statuses: '" + statusesString + "'"));

            lock (_siteStatusProvider)
            {
                // A newer snapshot replaces one that Process has not applied yet.
                if (_updatedSites != null)
                {
                    Log.Debug("Got new sites updated. Ignoring queued.");
                }
                _updatedSites = sites;
            }

            // The addresses are kept so connection-change events can report the last known values.
            _ipV4 = ip4;
            _ipV6 = ip6;

            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        void HandleOnSiteConfigUpdated(SiteConfig siteConfig)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site config update because this session is suspended");
                return;
            }

            // A new site config marks work pending so the caller runs Process again and
            // synchronizes it.
            Status = LogicStatus.Working;
        }

        void VpnDriverOnConnectionChanged(bool connected)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver connection update because this session is suspended");
                return;
            }

            if (!connected)
            {
                // Clearing the queued update and marking all sites disconnected under one lock
                // stops Process from applying a stale connected snapshot afterwards.
                lock (_siteStatusProvider)
                {
                    _updatedSites = null;
                    _siteStatusProvider.SetAllSitesDisconnected();
                }
            }

            _connected = connected;
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        void HandleLogLevelChanged(LogLevel logLevel)
        {
            // Only sets a flag; the level is pushed to the driver on the next ProcessInternal run.
            _trySetLogLevel = true;
        }

        bool _connected;
        string _ipV4;
        string _ipV6;

        readonly IVpnDriver _vpnDriver;
        readonly RetryTimer _vpnDriverReconnectRetryTimer;
        readonly ISiteStatusProvider _siteStatusProvider;
        readonly ICertificateProvider _certificateProvider;
        readonly string _debugName;
        bool _trySetLogLevel;
        /// <summary>
        /// Set while prerequisites are fulfilled and cleared after the one close that follows their
        /// loss.
        /// </summary>
        bool _canUnDeploy;
        /// <summary>
        /// Site snapshot from the driver waiting for Process to apply it. It is guarded by a lock
        /// on _siteStatusProvider.
        /// </summary>
        Sites.Types.Sites _updatedSites;
    }
}
