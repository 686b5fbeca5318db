/*
 * Builds the site parts of a signed-in session without the service. A GatewayStub and a DriverStub
 * run on free ports, a TokenProvider holds claims, authentication and authorization data, and a
 * TestSecureStorage holds a VPN certificate. ConnectedLogicFactory then creates a
 * SiteStatusProvider, a VpnDriverLogic and a SitesLogic that share those tokens and certificates.
 * Tests change tokens or certificates, then either read SiteConfig directly or call
 * ProcessUntilAsync, which repeats the driver and sites passes until a condition holds.
 */
using Xunit;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Proxy;
using Stubs;

namespace Program.Tests.TestSupport;

/// <summary>
/// A signed-in session's site parts as ConnectedLogicFactory joins them, with the driver and
/// gateway stand-ins in-process on free ports and tokens built here.
/// </summary>
public sealed class DriverTestSession : IDisposable
{
    /// <summary>
    /// The site argument builds the entitlement token from the site name; by default the token
    /// points one gateway at the local GatewayStub's port.
    /// </summary>
    public DriverTestSession(bool readyOnOpen = true, Func<string, EntitlementToken> site = null)
    {
        Gateway = new GatewayStub(0, readyOnOpen);
        Device = new ProxyVpnDevice(null, "127.0.0.1");
        Driver = new DriverStub(0, Device);
        // An eight-character random suffix keeps site names from clashing between sessions.
        SiteName = "site-" + Guid.NewGuid().ToString("N")[..8];
        Tokens.ClaimsToken = new ClaimsToken { Token = "claims", Info = new ClaimsTokenInfo { Username = "alice", DistinguishedName = "CN=alice", TokenId = "c1" } };
        // The DNS server and search domain here are the values
        // SiteConfigIsBuiltFromTheTokensSettingsAndCertificates reads back.
        Tokens.AuthenticationData = new AuthenticationData(Tokens.ClaimsToken, [], [], null, ["10.20.0.53"], ["corp.example"], false, false, null, 0, false);
        Tokens.AuthorizationData = new AuthorizationData
        {
            Tokens = [(site ?? (name => CreateToken(name, $"127.0.0.1:{Gateway.Port}")))(SiteName)],
            SiteEntitlements = [new SiteEntitlement { SiteName = SiteName, Entitlements = [new Entitlement { PolicyNames = ["web"] }] }]
        };
        // The certificate is stored before CertificateProvider is created and retrieved, and
        // CaCertificate is set directly; SitesTests asserts both values.
        Storage.StoreClientCertificate("vpn", "vpn-certificate");
        Certificates = new CertificateProvider(Storage, Tokens);
        Certificates.RetrieveVpnCertificate(null, Storage, "vpn");
        Certificates.CaCertificate = "ca-certificate";
        // The driver port is passed to the factory, so VpnDriverLogic connects to DriverStub.
        Factory = new ConnectedLogicFactory(Tokens, Certificates, null, null, null, ClientType.Desktop, null, null, "127.0.0.1", Driver.Port);
        SiteStatusProvider = Factory.CreateSiteStatusProvider(null);
        VpnDriverLogic = Factory.CreateVpnDriverLogic(SiteStatusProvider);
        SitesLogic = Factory.CreateSitesLogic(Tokens, null, SiteStatusProvider);
        // An initial SiteConfig is built so the first processing pass already has a site.
        SiteStatusProvider.UpdateSiteConfig();
    }

    public GatewayStub Gateway { get; }
    public ProxyVpnDevice Device { get; }
    public DriverStub Driver { get; private set; }
    public string SiteName { get; }
    public TokenProvider Tokens { get; } = new();
    public TestSecureStorage Storage { get; } = new();
    public CertificateProvider Certificates { get; }
    public ConnectedLogicFactory Factory { get; }
    public SiteStatusProvider SiteStatusProvider { get; }
    public VpnDriverLogic VpnDriverLogic { get; }
    public SitesLogic SitesLogic { get; }

    /// <summary>
    /// Null when GetSites returns null; Single throws if there is more than one site.
    /// </summary>
    public string SiteStatus => SitesLogic.GetSites()?.Single().Status;

    public static EntitlementToken CreateToken(string siteName, params string[] gatewayHosts)
    {
        return new EntitlementToken
        {
            Token = "entitlement-" + siteName,
            SiteInfo = new SiteInfo
            {
                Id = siteName,
                Name = siteName,
                Gateways = gatewayHosts.Select((host, i) => new GatewayInfo { Name = $"gw{i + 1}", Host = host, VpnProtocol = VpnProtocol.Tls, Weight = 1 }).ToList(),
                Routes = ["10.20.0.0/16"],
                EntitlementBasedRouting = true
            },
            TokenInfo = new TokenInfo { AllocatedIpv4 = "10.20.0.2" },
            SiteEntitlements = new SiteEntitlement { SiteName = siteName, Entitlements = [new Entitlement()] }
        };
    }

    /// <summary>
    /// Runs the session's driver and sites passes, as SessionLogic does, until the condition holds.
    /// </summary>
    public async Task ProcessUntilAsync(Func<bool> condition, int seconds = 20)
    {
        // The deadline uses wall-clock time; Process and SynchronizeSitesAsync get the time since
        // start instead.
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            Time now = Time.GetTimeInSecondsSinceStart();
            VpnDriverLogic.Process(now);
            // changed tells whether the sites differ from the last call and is passed on to
            // SitesLogic together with them.
            bool changed = SiteStatusProvider.GetSitesOnChange(out var sites);
            await SitesLogic.SynchronizeSitesAsync(sites, changed, now);
            if (condition())
            {
                return;
            }

            // The test fails once the deadline passes without the condition holding.
            Assert.True(DateTime.Now < end, "Timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// The driver stand-in stops; with start, a new one listens on the same port.
    /// </summary>
    public void RestartDriver(bool start)
    {
        // The port is saved before disposing, so a replacement listens where VpnDriverLogic was
        // told to connect.
        int port = Driver.Port;
        Driver.Dispose();
        if (start)
        {
            Driver = new DriverStub(port, Device);
        }
    }

    public void Dispose()
    {
        // The logic objects are disposed before the gateway and driver they use.
        SitesLogic.DisposeAsync();
        VpnDriverLogic.Dispose();
        SiteStatusProvider.Dispose();
        Driver.Dispose();
        Gateway.Dispose();
    }
}
