// Stand-in for the local tunnel driver service (a device, not rebuilt): JSON-RPC on 127.0.0.1, one
// message per line, speaking what VpnDriverCommunication and VpnDriverRpcService speak. It hosts the
// project's ProxyVpnDevice as its device (with the native stand-ins of stubs/Native/): a deploy
// becomes a VpnDeployment (SiteConfigToDeploy) handed to ProxyVpnDevice.Deploy on a thread of its
// own, undeploy is its
// Logout, disconnect reconnects the site, send-to goes to SendToServer, and the device's status,
// control-channel message and error events go back to every connected client as notifications.
// A client that goes away, when it was the last, is logged out too. A deploy whose client
// certificate the deployed CA did not issue, or that has expired, is refused as a bad client
// certificate, as the gateways would refuse it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Proxy;
using Shared.Utility.Json;
using Shared.Vpn;
using StreamJsonRpc;

namespace Stubs;

public sealed class DriverStub : IDisposable
{
    private const string SendToId = "driver";

    private readonly TcpListener _listener;
    private readonly IVpnDevice _device;
    private readonly List<JsonRpc> _clients = [];
    private readonly object _logoutLock = new();
    /// <summary>
    /// Notifications leave in the order the device raised them.
    /// </summary>
    private readonly BlockingCollection<(string Method, object Arguments)> _notifications = [];

    public DriverStub(int port, IVpnDevice device)
    {
        _device = device;
        _device.OnSiteStatusChanged += HandleSiteStatusChanged;
        _device.OnControlChannelMessageReceived += HandleControlChannelMessage;
        _device.OnControlChannelErrorReceived += HandleControlChannelError;
        new Thread(SendNotifications) { IsBackground = true, Name = "driver notifications" }.Start();

        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public int Port { get; }

    public static int Run(string[] args)
    {
        using DriverStub driver = new(int.Parse(args[1]), new ProxyVpnDevice(null, "127.0.0.1"));
        Console.WriteLine($"Driver listening on 127.0.0.1:{driver.Port}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public void Dispose()
    {
        _device.OnSiteStatusChanged -= HandleSiteStatusChanged;
        _device.OnControlChannelMessageReceived -= HandleControlChannelMessage;
        _device.OnControlChannelErrorReceived -= HandleControlChannelError;
        _listener.Stop();
        List<JsonRpc> clients;
        lock (_clients)
        {
            clients = [.. _clients];
        }

        clients.ForEach(client => client.Dispose());

        _notifications.CompleteAdding();
        _device.Logout();
    }

    /// <summary>
    /// Raised under the device's lock on its table, so the statuses are copied at once.
    /// </summary>
    private void HandleSiteStatusChanged(Sites sites, string ip4, string ip6)
    {
        Notify(VpnDriverRpcService.StatusMethod,
            new { sites = sites.Statuses.ToJson().ToObject<Dictionary<string, SiteStatus>>(), ip4, ip6 });
    }

    private void HandleControlChannelMessage(string siteId, System.Text.Json.Nodes.JsonNode message)
    {
        Notify(VpnDriverRpcService.SendToMethod, new { id = SendToId, siteId, message });
    }

    private void HandleControlChannelError(string siteId)
    {
        Notify(VpnDriverRpcService.SendToErrorMethod, new { id = SendToId, siteId });
    }

    private void Notify(string method, object arguments)
    {
        try
        {
            _notifications.TryAdd((method, arguments));
        }
        catch (InvalidOperationException)
        {
            // Stopped.
        }
    }

    private void SendNotifications()
    {
        foreach ((string method, object arguments) in _notifications.GetConsumingEnumerable())
        {
            List<JsonRpc> clients;
            lock (_clients)
            {
                clients = [.. _clients];
            }

            foreach (JsonRpc client in clients)
            {
                try
                {
                    client.NotifyWithParameterObjectAsync(method, arguments).Wait();
                }
                catch (Exception exception) when (exception is AggregateException or ObjectDisposedException)
                {
                    Log.Debug($"Notification '{method}' not sent: {exception.Message}");
                }
            }
        }
    }

    /// <summary>
    /// A deploy runs on a thread of its own: it blocks until a site has connected, a Logout stops
    /// the connecting, or 30 s have passed. What it throws (the device's own Logout may pull the
    /// deployment from under it) is logged.
    /// </summary>
    private void DeployOffThread(string deploymentJson, string p12, string ca)
    {
        new Thread(() =>
        {
            try
            {
                // A logout under way (the last client gone) would otherwise clear the sites deployed now.
                lock (_logoutLock)
                {
                }

                _device.Deploy(deploymentJson, p12, ca);
            }
            catch (Exception exception)
            {
                Log.Warn($"Deploy ended with: {exception.Message}");
            }
        }) { IsBackground = true }.Start();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient tcpClient;
            try
            {
                tcpClient = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
            {
                return;
            }

            NetworkStream stream = tcpClient.GetStream();
            JsonRpc client = new(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
            client.AddLocalRpcTarget(new Service(this));
            client.Disconnected += (_, _) => HandleClientGone(client);
            lock (_clients)
            {
                _clients.Add(client);
            }

            Log.Info($"Client connected from {tcpClient.Client.RemoteEndPoint}");
            client.StartListening();
        }
    }

    private void Logout()
    {
        lock (_logoutLock)
        {
            _device.Logout();
        }
    }

    private void HandleClientGone(JsonRpc client)
    {
        bool last;
        lock (_clients)
        {
            _clients.Remove(client);
            last = _clients.Count == 0;
        }

        Log.Info("Client gone");
        if (last)
        {
            Logout();
        }
    }

    /// <summary>
    /// What a client calls, by the names VpnDriverCommunication sends.
    /// </summary>
    private sealed class Service(DriverStub driver)
    {
        [JsonRpcMethod("hello")]
        public void Hello()
        {
            Log.Info("Hello from the client");
        }

        [JsonRpcMethod("setloglevel")]
        public int SetLogLevel(string logLevel)
        {
            Log.Info($"Log level '{logLevel}'");
            Log.Level = Enum.Parse<LogLevel>(logLevel);
            return 0;
        }

        [JsonRpcMethod("deploy")]
        public void Deploy(SiteConfig siteConfig)
        {
            if (ClientCertificateError(siteConfig) is { } error)
            {
                Log.Warn($"Deploy refused: {error}");
                throw new LocalRpcException(error) { ErrorCode = (int)VpnErrorCode.BadClientCertificate };
            }

            string deploymentJson = SiteConfigToDeploy.ConvertToDeployment(siteConfig).ToJson();
            Log.Info($"Deploy {deploymentJson}");
            driver.DeployOffThread(deploymentJson, siteConfig.VpnCertificate, siteConfig.CaCertificate);
        }

        /// <summary>
        /// A config without PEM certificates (as the device's own tests deploy) is not checked.
        /// </summary>
        private static string ClientCertificateError(SiteConfig siteConfig)
        {
            if (siteConfig.CaCertificate?.Contains("-----BEGIN CERTIFICATE-----") != true || siteConfig.VpnCertificate == null)
            {
                return null;
            }

            using X509Certificate2 ca = X509Certificate2.CreateFromPem(siteConfig.CaCertificate);
            using X509Certificate2 certificate = X509Certificate2.CreateFromPem(siteConfig.VpnCertificate);
            using X509Chain chain = new();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(certificate)
                ? null
                : $"The client certificate '{certificate.Subject}' is not accepted ({string.Join(", ", chain.ChainStatus.Select(status => status.Status))}).";
        }

        [JsonRpcMethod("undeploy")]
        public void UnDeploy()
        {
            Log.Info("Undeploy");
            driver.Logout();
        }

        [JsonRpcMethod("disconnect")]
        public void Disconnect(DisconnectedGateway disconnectedGateway)
        {
            Log.Info($"Disconnect site '{disconnectedGateway.SiteId}', gateway '{disconnectedGateway.GatewayName}'");
            VpnProxySite site = driver._device.GetProxySiteByVpnId(SdpProxyWrapper.FindGateway(disconnectedGateway.SiteId));
            if (site != null)
            {
                driver._device.ReconnectSite(site);
            }
        }

        [JsonRpcMethod("log-extra-info")]
        public void LogExtraInfo()
        {
            Log.Info($"Device: IPv4 '{driver._device.Ip4}', IPv6 '{driver._device.Ip6}', redeploying {driver._device.IsRedeploying}");
        }

        /// <summary>
        /// A site that is not deployed or not connected gets a send-to error.
        /// </summary>
        [JsonRpcMethod("send-to")]
        public void SendTo(VpnDriverControlChannelMessageContract contract)
        {
            try
            {
                driver._device.SendToServer(contract);
            }
            catch (Exception exception) when (exception is NullReferenceException or KeyNotFoundException)
            {
                Log.Info($"No tunnel to site '{contract.SiteId}'");
                driver.Notify(VpnDriverRpcService.SendToErrorMethod, new { id = SendToId, siteId = contract.SiteId });
            }
        }
    }
}
