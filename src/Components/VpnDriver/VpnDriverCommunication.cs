/*
 * Connects the client to the VPN driver over a JSON-RPC channel (VpnRpc). Outgoing calls are sent
 * as requests, which wait for a reply, or as notifications, which do not. Incoming driver
 * callbacks arrive through the public Handle* methods and are re-raised as events. On a transport
 * failure (IOException, TaskCanceledException or AggregateException), the status becomes
 * Disconnected, any multi-user mapping is removed and the failure is rethrown as an IOException.
 * The constructor tries to enable the multi-user shim. Only if that succeeds do Deploy add an
 * address mapping and UnDeploy, Close and disconnect handling remove it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Exceptions;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Service.Interfaces;
using Shared.Ssl;
using Shared.Utility.Json;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverCommunication
    {
        public event ErrorDelegate OnError;
        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public event CommunicationStatusChangedDelegate OnStatusChanged;

        public event ControlChannelMessageReceivedDelegate OnSendToMessageReceived;

        public event ControlChannelErrorReceivedDelegate OnSendToErrorReceived;

        public delegate void PauseOrResumeDelegate(bool pause);

        public event PauseOrResumeDelegate OnPauseOrResumeReceived;

        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

        public event NetworkIdleStatusDelegate OnNetworkIdleStatusReceived;

        /// <summary>
        /// The RPC service gets this instance so it can call the Handle* methods. HandleDisconnect
        /// is subscribed so that a drop seen by the RPC layer also reports Disconnected and clears
        /// the mapping.
        /// </summary>
        public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            _rpc = new VpnRpc(new VpnDriverRpcService(this), vpnDriverCommunicationFactory);
            _rpc.OnDisconnected += HandleDisconnect;

            var result = SslWrapper.shim_mum_enable();
            // Only SUCCESS sets _isMultiClient. NO_DLL is silent, and every other result is only
            // logged, so the mapping calls below stay no-ops in both cases.
            switch (result)
            {
                case SslWrapper.ShimMumResult.SUCCESS:
                    _isMultiClient = true;
                    Log.Info("Multi-user mode enabled");
                    break;
                case SslWrapper.ShimMumResult.NO_DLL:
                    // No MUM installed, just ignore it
                    break;
                default:
                    Log.Warn($"Multi-user install found, but filter failed to load, error={result}");
                    break;
            }
        }

        public void HandlePauseResume(bool pause)
        {
            var state = pause ? "Pause" : "Resume";
            Log.Info($"'{state}' received from the driver.");
            OnPauseOrResumeReceived?.Invoke(pause);
        }

        public void HandleNetworkIdleStatus(uint secondsIdle)
        {
            Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");
            OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
        }

        /// <summary>
        /// Connected is reported before the hello is sent. HandleHello swallows an IOException, so
        /// a failed hello does not undo the Connected status.
        /// </summary>
        public void Connect()
        {
            _rpc.Connect();
            SetStatus(VpnDriverCommunicationStatus.Connected);
            HandleHello();
        }

        void MumRemoveMapping()
        {
            if (_isMultiClient)
            {
                Log.Info("Removing multi-user mapping");
                SslWrapper.shim_mum_remove_mapping();
            }
        }

        void MumAddMapping(string ip)
        {
            // A null address is skipped, so a deploy whose first site has no allocated IPv4 adds
            // no mapping.
            if (_isMultiClient && ip != null)
            {
                Log.Info("Adding multi-user mapping for " + ip);
                SslWrapper.shim_mum_add_mapping(ip);
            }
        }

        /// <summary>
        /// Listeners see Disconnected before the RPC channel is closed. The mapping removal runs
        /// inside HandleDisconnect and again here after the close.
        /// </summary>
        public void Close()
        {
            HandleDisconnect();

            _rpc.Close();

            MumRemoveMapping();
        }

        /// <summary>
        /// The mapping is added only if the deploy request returns without throwing. It uses
        /// Sites[0], so the config must hold at least one site.
        /// </summary>
        public void Deploy(SiteConfig siteConfig)
        {
            Log.Trace("deploy");
            SendRequest("deploy", siteConfig);
            MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
        }

        public void UnDeploy()
        {
            Log.Trace("undeploy");
            // Undeploy is a notification, so the mapping is removed without waiting for the driver
            // to confirm.
            SendNotification("undeploy", null);
            MumRemoveMapping();
        }

        public void Disconnect(DisconnectedGateway disconnectedGateway)
        {
            Log.Trace("disconnect");
            SendNotification("disconnect", disconnectedGateway);
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            Log.Trace("setloglevel");
            // The driver answers with an int status: 0 means success and any other value raises
            // OperationFailedException.
            if (SendRequest<int>("setloglevel", logLevel.ToString()) != 0)
            {
                throw new OperationFailedException("Couldn't set loglevel");
            }
        }

        public void LogExtraInfo()
        {
            Log.Trace("log-extra-info");
            try
            {
                // The 1000 ms timeout keeps this diagnostic call short. Every exception is
                // swallowed here, but a transport failure inside SendRequest has already closed
                // the channel and reported Disconnected.
                SendRequest("log-extra-info", null, timeoutMilliseconds: 1000);
            }
            catch (Exception)
            {
                Log.Warn("Failed to request logging of extra information.");
            }
        }

        /// <summary>
        /// Does not close the RPC channel itself; callers that need that (Close, SendRequest) close
        /// it separately.
        /// </summary>
        void HandleDisconnect()
        {
            SetStatus(VpnDriverCommunicationStatus.Disconnected);
            MumRemoveMapping();
        }

        void SetStatus(VpnDriverCommunicationStatus status)
        {
            NotifyOnStatusChanged(status);
        }

        /// <summary>
        /// Only the message of the original exception is kept in the new IOException. The exception
        /// type and stack are not passed on.
        /// </summary>
        void SendNotification(string method, object parameter)
        {
            try
            {
                _rpc.Notification(method, parameter);
            }
            catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
            {
                HandleDisconnect();
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// The first catch handles a driver-side error, which arrives as an AggregateException
        /// wrapping a RemoteInvocationException. It raises OnError and throws an RpcException with
        /// the same code and message, and the connection stays open. Any other AggregateException
        /// falls through to the second catch.
        /// </summary>
        void SendRequest(string method, object parameters, int? timeoutMilliseconds = null)
        {
            try
            {
                _rpc.Request(method, parameters, timeoutMilliseconds);
            }
            catch (AggregateException exception)
                when (exception.InnerException is RemoteInvocationException remoteInvocationException)
            {
                HandleError((VpnErrorCode)remoteInvocationException.ErrorCode, remoteInvocationException.Message);
                throw new RpcException(
                    new RpcError
                    {
                        Code = remoteInvocationException.ErrorCode,
                        Message = remoteInvocationException.Message,
                    });
            }
            catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
            {
                // Unlike SendNotification, a failed request also closes the RPC channel before
                // reporting Disconnected.
                _rpc?.Close();
                HandleDisconnect();
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// Here a RemoteInvocationException is caught unwrapped, reported through OnError and then
        /// default(T) is returned instead of throwing. A transport failure reports Disconnected
        /// without closing the channel.
        /// </summary>
        T SendRequest<T>(string method, params object[] parameters)
        {
            try
            {
                return _rpc.Request<T>(method, parameters);
            }
            catch (RemoteInvocationException remoteInvocationException)
            {
                HandleError((VpnErrorCode)remoteInvocationException.ErrorCode, remoteInvocationException.Message);
            }
            catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
            {
                HandleDisconnect();
                throw new IOException(e.Message);
            }
            return default;
        }

        public void HandleOnLogDelegate(string logMessage)
        {
            // Vpn driver log messages (filtered by log level).
            Log.Debug("Log:" + logMessage);
        }

        public void HandleError(VpnErrorCode vpnErrorCode, string message)
        {
            OnError?.Invoke(vpnErrorCode, message);
        }

        public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string ip4, string ip6)
        {
            // The check avoids serializing the whole site dictionary when debug logging is off.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"OnStatus: '{Serializer.ToJson(sites)}'");
            }
            // The raw dictionary is wrapped into the Sites type before listeners see it. The IPv4
            // and IPv6 addresses are passed through unchanged.
            NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
        }

        public void SendToMessage(Contracts.VpnDriverControlChannelMessageContract contract)
        {
            if (Log.IsTraceEnabled)
            {
                Log.Trace($"'{Serializer.ToJson(contract)}'");
            }

            // Whatever Id the caller set is overwritten with a fixed value before the send-to
            // notification. Transport failures surface as IOException.
            contract.Id = "staticid";
            SendNotification("send-to", contract);
        }

        public void HandleOnSendToMessage(string id, string siteId, object message)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"'{id}', '{siteId}', '{Serializer.ToJson(message)}'");
            }

            // The id is only logged; subscribers receive just the site id and the payload.
            OnSendToMessageReceived?.Invoke(siteId, message);
        }

        public void HandleOnSendToError(string id, string siteId)
        {
            Log.Debug($"'{id}', '{siteId}'");
            OnSendToErrorReceived?.Invoke(siteId);
        }

        /// <summary>
        /// An IOException is logged and not rethrown, so Connect still completes when the hello
        /// cannot be sent.
        /// </summary>
        public void HandleHello()
        {
            try
            {
                SendNotification("hello", null);
            }
            catch (IOException e)
            {
                Log.Warn("Unable to send notification '" + e.Message + "'");
            }
        }

        void NotifyOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        }

        void NotifyOnStatusChanged(VpnDriverCommunicationStatus status)
        {
            OnStatusChanged?.Invoke(status);
        }

        readonly VpnRpc _rpc;
        /// <summary>
        /// Fixed at construction from the shim enable result; it gates every add and remove mapping
        /// call.
        /// </summary>
        readonly bool _isMultiClient;
    }
} // namespace
