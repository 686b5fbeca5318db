/*
 * These tests check how sites are shown and deployed. DriverTestSession runs the site and driver
 * logic in-process against a local gateway and driver, SignedInRun drives a whole service through
 * its UI, and direct tests cover SiteConfig conversion, the deployment prerequisites and
 * VpnDriverClient. FakeDriver is a JSON-RPC server on loopback TCP: it counts deploy and undeploy
 * calls and returns or throws whatever the test sets, so the client's de-duplication, error
 * mapping and disconnect handling can be checked.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Program.Tests.TestSupport;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Communication.Exceptions;
using Shared.Debug;
using Shared.Service;
using Shared.Vpn;
using StreamJsonRpc;
using Xunit;

namespace Program.Tests;

public class SitesTests
{
    [Fact]
    public async Task SiteIsConnectedThenUpOnceTheGatewaySaysReady()
    {
        using DriverTestSession session = new(readyOnOpen: false);

        // The gateway is created with readyOnOpen false, so the site stops at Connected until the
        // gateway sends ready.
        await session.ProcessUntilAsync(() => session.SiteStatus == SiteStatus.Connected);
        session.Gateway.Send("ready");
        await session.ProcessUntilAsync(() => session.SiteStatus == SiteStatus.Up);
    }

    [Fact]
    public async Task StoppedDriverShowsSitesDisconnectedUntilItIsBack()
    {
        using DriverTestSession session = new();
        await session.ProcessUntilAsync(() => session.SiteStatus == SiteStatus.Up);

        // The driver is stopped with no replacement, so the site must fall to Disconnected.
        session.RestartDriver(start: false);
        await session.ProcessUntilAsync(() => session.SiteStatus == SiteStatus.Disconnected);
        // After the pause the status is checked again, so a site that came back Up on its own
        // would fail the test.
        await Task.Delay(300);
        await session.ProcessUntilAsync(() => session.SiteStatus == SiteStatus.Disconnected);

        // A new driver on the same port must bring the site back Up without any other step.
        session.RestartDriver(start: true);
        await session.ProcessUntilAsync(() => session.SiteStatus == SiteStatus.Up);
    }

    [Fact]
    public async Task SignedInSessionShowsItsSiteUpAndAnswersItsEntitlements()
    {
        await using SignedInRun run = await SignedInRun.StartAsync();

        // The entitlements come from SignedInRun's controller configuration: the first site is
        // Office, and its first policy is staff.
        JsonElement entitlements = await run.Ui.InvokeAsync<JsonElement>("getEntitlements");

        Assert.Equal("Office", entitlements[0].GetProperty("siteName").GetString());
        Assert.Equal("staff", entitlements[0].GetProperty("entitlements")[0].GetProperty("policyNames")[0].GetString());
    }

    [Fact]
    public async Task SuspendDropsTheSitesAndResumeBringsThemBack()
    {
        await using SignedInRun run = await SignedInRun.StartAsync();

        await run.Ui.InvokeAsync<object>("suspend");
        // Both the suspended state and a gateway with no tunnels left are awaited, so the sites
        // must really be dropped and not only shown as down.
        await run.NextStateAsync(state => state.Suspended && run.SiteStatus(state) == SiteStatus.Disconnected);
        await SignedInRun.UntilAsync(() => run.Gateway.TunnelCount == 0);

        await run.Ui.InvokeAsync<object>("resume");
        await run.NextStateAsync(state => !state.Suspended && run.SiteStatus(state) == SiteStatus.Up);
    }

    [Fact]
    public async Task LogoutUndeploysAndForgetsTheCredentialsAndCertificate()
    {
        await using SignedInRun run = await SignedInRun.StartAsync();
        // While signed in, the storage file holds keys with the credentials/ prefix.
        string storage = Path.Combine(run.Service.DataFolder, "secure-storage.json");
        Assert.Contains("credentials/", File.ReadAllText(storage));

        await run.Ui.InvokeAsync<object>("logout");

        await run.NextStateAsync(state => state.PendingActions.Any(action => action.Type == "CredentialsLoginAction"));
        await SignedInRun.UntilAsync(() => run.Gateway.TunnelCount == 0);
        // After logout, both the credentials and the client certificate keys must be gone.
        Assert.DoesNotContain("credentials/", File.ReadAllText(storage));
        Assert.DoesNotContain("clientCertificate/", File.ReadAllText(storage));
    }

    [Fact]
    public void SiteConfigIsBuiltFromTheTokensSettingsAndCertificates()
    {
        using DriverTestSession session = new(site: name => DriverTestSession.CreateToken(name, "gw.example", "10.1.0.1:8443", "[fd00::1]:9443", "fd00::2"));
        session.Tokens.AuthorizationData.ProxyAutoConfigUrl = "http://127.0.0.1:1/proxy.pac";
        // UpdateSiteConfig rebuilds SiteConfig from the tokens, so it also picks up the PAC URL
        // set just above.
        session.SiteStatusProvider.UpdateSiteConfig();

        SiteConfig siteConfig = session.SiteStatusProvider.SiteConfig;
        VpnDeployment deployment = SiteConfigToDeploy.ConvertToDeployment(siteConfig);

        Assert.Equal(("vpn-certificate", "ca-certificate"), (siteConfig.VpnCertificate, siteConfig.CaCertificate));
        VpnSite site = Assert.Single(deployment.Sites);
        // Ip6 is null because the token only allocates an IPv4 address.
        Assert.Equal((session.SiteName, "10.20.0.2", null), (site.Name, site.Ip4, site.Ip6));
        // Hosts without a port get 443 (gw.example and fd00::2), and the brackets are dropped from
        // the IPv6 host.
        Assert.Equal(["gw.example:443", "10.1.0.1:8443", "fd00::1:9443", "fd00::2:443"], site.Gateways.Select(gateway => $"{gateway.Hostname}:{gateway.Port}"));
        Assert.All(site.Gateways, gateway => Assert.Equal("tls", gateway.Protocol));
        Assert.Equal(["10.20.0.0/16"], site.Routes);
        Assert.Empty(site.ExcludedRoutes);
        Assert.Null(site.SpaConfigWithMode);
        // DNS servers and search domains come from the AuthenticationData built in
        // DriverTestSession.
        Assert.Equal(["10.20.0.53"], deployment.DnsServers);
        Assert.Equal(["corp.example"], deployment.SearchDomains);
        Assert.Equal("http://127.0.0.1:1/proxy.pac", deployment.ProxyAutoConfigUrl);
    }

    [Theory]
    [InlineData(false, TokenValidity.Valid, "vpn", true)]
    [InlineData(true, TokenValidity.Valid, "vpn", false)]
    [InlineData(false, TokenValidity.Expired, "vpn", false)]
    [InlineData(false, TokenValidity.Valid, null, false)]
    public void SitesAreDeployedOnlyWithTheirPrerequisites(bool suspended, TokenValidity claimsValidity, string vpnCertificate, bool fulfilled)
    {
        using DriverTestSession session = new();
        if (vpnCertificate == null)
        {
            // The null-certificate row clears the session's login tokens, which removes the VPN
            // certificate the session stored.
            session.Certificates.CleanLoginTokens();
        }

        session.SiteStatusProvider.Suspended = suspended;
        session.Tokens.ClaimsTokenValidity = claimsValidity;

        Assert.Equal(fulfilled, session.SiteStatusProvider.ArePrerequisitesFulfilled());
    }

    [Fact]
    public async Task DriverLinkDeploysOnlyChangesAndMapsTheDriverErrors()
    {
        using FakeDriver fakeDriver = new();
        // The client connects over TCP to the port FakeDriver listens on.
        VpnDriverCommunication communication = new(new TcpTextCommunicationFactory("127.0.0.1", fakeDriver.Port));
        VpnDriverClient driver = new(communication);
        List<(VpnErrorCode, string)> errors = [];
        driver.OnError += (code, message) => errors.Add((code, message));
        bool? connected = null;
        driver.OnConnectionChanged += value => connected = value;
        driver.Connect();
        // A single site, deployed several times below.
        SiteConfig siteConfig = new() { Sites = [new Site("s", "10.0.0.2", null, [], [], false, [], [], null)] };

        driver.SynchronizeSiteConfig(siteConfig);
        // Sending the same config a second time sends no deploy, so Deploys stays at 1.
        driver.SynchronizeSiteConfig(siteConfig);
        Assert.Equal(1, fakeDriver.Deploys);
        Assert.False(driver.OutOfSync);
        // An empty site list leads to one undeploy; the wait gives it time to reach the fake
        // driver.
        driver.SynchronizeSiteConfig(new SiteConfig { Sites = [] });
        await SignedInRun.UntilAsync(() => fakeDriver.Undeploys == 1);

        // Every later deploy fails with this code: the RpcException carries it, OnError reports it
        // once, and the client marks itself out of sync.
        fakeDriver.DeployError = (int)VpnErrorCode.BadClientCertificate;
        RpcException rpcException = Assert.Throws<RpcException>(() => driver.SynchronizeSiteConfig(siteConfig));
        Assert.Equal((int)VpnErrorCode.BadClientCertificate, rpcException.RpcError.Code);
        Assert.Equal(VpnErrorCode.BadClientCertificate, Assert.Single(errors).Item1);
        Assert.True(driver.OutOfSync);

        // An answer of 1 from setloglevel is reported as an OperationFailedException.
        fakeDriver.LogLevelAnswer = 1;
        Assert.Throws<OperationFailedException>(() => driver.SetLogLevel(LogLevel.Info));

        // Once the driver closes, the client reports that it is disconnected, later calls throw
        // IOException, and a fresh connection to the same port also fails with IOException.
        fakeDriver.Dispose();
        await SignedInRun.UntilAsync(() => connected == false);
        Assert.Throws<IOException>(() => driver.SynchronizeSiteConfig(siteConfig));
        Assert.Throws<IOException>(() => new VpnDriverCommunication(new TcpTextCommunicationFactory("127.0.0.1", fakeDriver.Port)).Connect());
    }

    /// <summary>
    /// A driver that answers as a test sets it.
    /// </summary>
    private sealed class FakeDriver : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which the constructor reads back into Port.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Set only after a client connects, so Dispose has to allow for null.
        /// </summary>
        private JsonRpc _client;

        public FakeDriver()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // Accepting runs without being awaited, and only one connection is ever accepted.
            _ = AcceptAsync();
        }

        public int Port { get; }
        public int Deploys { get; private set; }
        public int Undeploys { get; private set; }
        public int? DeployError { get; set; }
        public int LogLevelAnswer { get; set; }

        [JsonRpcMethod("hello")]
        public void Hello()
        {
        }

        [JsonRpcMethod("deploy")]
        public void Deploy(SiteConfig siteConfig)
        {
            // While DeployError is set, deploy throws an RPC error with that code and the Deploys
            // count is not raised.
            if (DeployError is { } code)
            {
                throw new LocalRpcException("refused") { ErrorCode = code };
            }

            Deploys++;
        }

        [JsonRpcMethod("undeploy")]
        public void UnDeploy() => Undeploys++;

        /// <summary>
        /// Returns LogLevelAnswer whatever level was asked for.
        /// </summary>
        [JsonRpcMethod("setloglevel")]
        public int SetLogLevel(string logLevel) => LogLevelAnswer;

        public void Dispose()
        {
            // Stopping the listener and disposing the RPC connection closes the socket, which the
            // client sees as a disconnect.
            _listener.Stop();
            _client?.Dispose();
        }

        private async Task AcceptAsync()
        {
            NetworkStream stream = (await _listener.AcceptTcpClientAsync()).GetStream();
            // Messages are newline-delimited JSON read with System.Text.Json, and this object's
            // JsonRpcMethod methods serve the calls.
            _client = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()), this);
            _client.StartListening();
        }
    }
}
