/*
 * Tests the VPN driver control channel and the JSON-RPC messages that reach the client on it.
 * DriverTestSession runs one site against a gateway stub. GatewayAuthorizer counts the
 * authorizations the stub grants for tokens checked against a CertificateAuthority, and SignTokens
 * puts signed tokens into the session. Other tests send single messages built by Message through
 * TestControlChannel, then read the answer, the token validity or the remedies produced. One test
 * uses a full signed-in run across a switch of the controller's CA.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Program.Tests.TestSupport;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Stubs;
using Stubs.Controller;
using Xunit;

namespace Program.Tests;

public class ControlChannelTests
{
    [Fact]
    public async Task UpSiteIsAuthorizedAndItsRelayedGatewaysAreDeployed()
    {
        using CertificateAuthority controller = new();
        using DriverTestSession session = new();
        GatewayAuthorizer gateway = new(session.Gateway, () => controller.CaPem);
        SignTokens(session, controller);
        // ProcessUntilAsync keeps the session working until the condition holds; the first
        // authorization shows the site is up.
        await session.ProcessUntilAsync(() => gateway.Authorizations == 1);

        // The relayed gateway points back to the same stub with weight 5, so the redeployed site
        // reconnects there and a second authorization can be counted.
        session.Gateway.Send(Message("gateway-config-relay", $"{{\"gateways\":[{{\"name\":\"relayed\",\"hostname\":\"127.0.0.1:{session.Gateway.Port}\",\"weight\":5}}]}}"));

        // The site is deployed again with the relayed gateway and is up on it, with a new channel.
        await session.ProcessUntilAsync(() => gateway.Authorizations == 2);
        // The relayed list replaces the site's gateways, leaving exactly one, with its protocol
        // given as "tls".
        var deployed = Assert.Single(session.SiteStatusProvider.SiteConfig.Sites.Single().Gateways);
        Assert.Equal(("relayed", $"127.0.0.1:{session.Gateway.Port}", "tls", 5), (deployed.Name, deployed.Host, deployed.Protocol, deployed.Weight));
    }

    [Fact]
    public async Task ChannelLostWithTheDriverIsOpenedAndAuthorizedAgain()
    {
        using CertificateAuthority controller = new();
        using DriverTestSession session = new();
        GatewayAuthorizer gateway = new(session.Gateway, () => controller.CaPem);
        SignTokens(session, controller);
        await session.ProcessUntilAsync(() => gateway.Authorizations == 1);

        // The driver is stopped and left down until the site is Disconnected, so the second
        // authorization comes from a reopened channel.
        session.RestartDriver(start: false);
        await session.ProcessUntilAsync(() => session.SiteStatus == SiteStatus.Disconnected);
        session.RestartDriver(start: true);

        await session.ProcessUntilAsync(() => gateway.Authorizations == 2);
    }

    /// <summary>
    /// A driver link that does nothing on send. Subscribed stays true while any handler remains on
    /// any of its three events, so it turns false only when a channel has removed all of them.
    /// </summary>
    private sealed class DriverLink : IVpnDriverControlChannelCommunication
    {
        public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        public event Action<bool> OnConnectionChanged;

        public bool Subscribed => OnControlChannelMessageReceived != null || OnControlChannelErrorReceived != null || OnConnectionChanged != null;

        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
        {
        }
    }

    [Fact]
    public void DisposedSiteChannelLeavesTheSharedDriverLink()
    {
        var link = new DriverLink();
        // The channel is created for site "site" and disposed at once.
        new VpnDriverControlChannel(link, "site").Dispose();

        Assert.False(link.Subscribed);
    }

    [Theory]
    [InlineData("claims of another controller", true)]
    [InlineData("expired claims", true)]
    [InlineData("entitlement of another site", false)]
    public async Task RefusedTokenIsMarkedForRenewalAndTheRenewedOneAuthorized(string refused, bool claims)
    {
        using CertificateAuthority controller = new();
        using CertificateAuthority other = new();
        using DriverTestSession session = new();
        GatewayAuthorizer gateway = new(session.Gateway, () => controller.CaPem);
        // Each case breaks one token: claims signed by another CA, claims that expired 60 seconds
        // ago, or an entitlement for another site whose gateway is on port 1.
        SignTokens(session, refused == "claims of another controller" ? other : controller, claimsLifetime: refused == "expired claims" ? -60 : 3600,
            site: refused == "entitlement of another site" ? "elsewhere" : null);

        // The claims cases wait on ClaimsTokenValidity and the site case on
        // EntitlementTokensValidity. No authorization may have happened by then.
        await session.ProcessUntilAsync(() => (claims ? session.Tokens.ClaimsTokenValidity : session.Tokens.EntitlementTokensValidity) == TokenValidity.Expired);
        Assert.Equal(0, gateway.Authorizations);

        // Valid tokens signed afterwards must still be authorized, so a refusal doesn't end the
        // session.
        SignTokens(session, controller);
        await session.ProcessUntilAsync(() => gateway.Authorizations == 1);
    }

    [Fact]
    public async Task ClaimsTokenOfTheControllersNextCaRefusedByTheGatewayBringsANewSignInThatItAuthorizes()
    {
        await using var run = await SignedInRun.StartAsync(config =>
        {
            config["claimsTokenMinutes"] = 0.1;
            config["nextCa"] = true;
        });
        // The switch happens only after the client has fetched the next CA at least once and been
        // authorized.
        await SignedInRun.UntilAsync(() => run.Answered("GET /certificate-authority/ca/next -> 200") >= 1 && run.Authorizer.Authorizations >= 1);

        run.Controller.SwitchToNextCa();
        // After the switch, the test needs a second successful POST /authentication/ and an
        // authorization count above this value.
        int authorizations = run.Authorizer.Authorizations;

        await SignedInRun.UntilAsync(() => run.Answered("POST /authentication/ -> 200") == 2 && run.Authorizer.Authorizations > authorizations);
    }

    [Theory]
    [InlineData("token-renewal-notification", "{\"id\":\"c1\",\"timeLeft\":600}", TokenValidity.Expiring)]
    [InlineData("token-revocation", "{\"id\":\"c1\",\"reason\":\"revoked\",\"timeLeft\":0}", TokenValidity.Expired)]
    [InlineData("session-removed", "{\"reason\":\"removed\"}", TokenValidity.Expired)]
    public async Task TokenNoticesUpdateTheClaimsTokensTimeLeft(string method, string parameters, TokenValidity validity)
    {
        using TestControlChannel channel = new();

        // An id makes the message a request, so an answer is returned.
        JsonNode answer = await channel.SendAsync(Message(method, parameters, 1));

        Assert.Null(answer["error"]);
        Assert.Equal(validity, channel.Tokens.ClaimsTokenValidity);
    }

    [Fact]
    public async Task SendLogsHandsTheLogPackageToTheUpload()
    {
        using TestControlChannel channel = new();
        TaskCompletionSource<(string, string, string)> upload = new();
        // The handler completes the task, and TrySetResult ignores any later call.
        channel.Tokens.OnSendLogs += (id, hostname, path) => upload.TrySetResult((id, hostname, path));

        JsonNode answer = await channel.SendAsync(Message("send-logs", "{\"id\":\"case-1\",\"hostname\":\"controller.test\"}", 1));

        Assert.Null(answer["error"]);
        (string id, string hostname, string path) = await upload.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("case-1", "controller.test"), (id, hostname));
        // Opening the file as a zip shows it is a readable archive; it is deleted afterwards.
        ZipFile.OpenRead(path).Dispose();
        File.Delete(path);
    }

    [Theory]
    [InlineData("display-message", "{\"message\":\"Hello\",\"actionIdentifier\":\"a1\"}", "RemedyDisplayMessage a1 Hello group: ")]
    [InlineData("otp-authentication", "{\"message\":\"Code\",\"actionIdentifier\":\"a2\",\"claimSuffix\":\"otp\",\"providerId\":\"3f0b8c52-6d0e-4c2a-9a55-0d5a3c1e7b01\",\"name\":\"\",\"displayName\":\"Corp OTP\"}",
        "RemedyOtp a2 Code group:  ClaimSuffix: otp, ProviderId: 3f0b8c52-6d0e-4c2a-9a55-0d5a3c1e7b01, Name: Corp OTP")]
    [InlineData("password-authentication", "{\"message\":\"Password\",\"actionIdentifier\":\"a3\",\"claimSuffix\":\"pw\",\"providerId\":\"\",\"name\":\"Directory\"}",
        "RemedyEnterPassword a3 Password group:  ClaimSuffix: pw, ProviderId: 00000000-0000-0000-0000-000000000000, Name: Directory")]
    [InlineData("reason", "{\"message\":\"Why?\",\"actionIdentifier\":\"a4\",\"claimSuffix\":\"reason\",\"name\":\"Justify\"}",
        "RemedyReason a4 Why? group:  ClaimSuffix: reason, ProviderId: 00000000-0000-0000-0000-000000000000, Name: Justify")]
    [InlineData("remedy-actions-one-of", "{\"groupId\":\"g1\",\"displayName\":\"Pick one\",\"actions\":[{\"type\":\"display-message\",\"message\":\"Hi\",\"actionIdentifier\":\"a5\"},{\"type\":\"video-call\"},{\"type\":\"reason\",\"message\":\"Why?\",\"actionIdentifier\":\"a6\",\"claimSuffix\":\"r\"}]}",
        "RemedyDisplayMessage a5 Hi group: g1|RemedyReason a6 Why? group: g1 ClaimSuffix: r, ProviderId: 00000000-0000-0000-0000-000000000000, Name: Pick one")]
    public async Task RemediesReachTheRemedyConsumer(string method, string parameters, string remedies)
    {
        using TestControlChannel channel = new();

        JsonNode answer = await channel.SendAsync(Message(method, parameters, 1));

        Assert.Null(answer["error"]);
        // A remedy renders as type name, action id, message and group. When ToString splits into
        // exactly two parts at ", RemedyProperties: ", the second part is appended after a space.
        Assert.Equal(remedies, string.Join("|", channel.Remedies.Select(remedy =>
            $"{remedy.GetType().Name} {remedy.ActionIdentifier} {remedy.Message} group: {remedy.GroupId}{(remedy.ToString().Split(", RemedyProperties: ") is [_, var properties] ? " " + properties : "")}")));
    }

    [Theory]
    [InlineData("display-message", "{\"message\":5}", -32000)]
    [InlineData("otp-authentication", "{\"message\":\"Code\",\"providerId\":\"not-a-guid\"}", -32000)]
    [InlineData("no-such-method", "{}", -32601)]
    public async Task MalformedMessageGetsItsJsonRpcError(string method, string parameters, int code)
    {
        using TestControlChannel channel = new();

        JsonNode answer = await channel.SendAsync(Message(method, parameters, 7));

        // The error echoes request id 7. -32000 comes for params that can't be read (a number as
        // message, or an invalid providerId), and -32601 is JSON-RPC's method-not-found.
        Assert.Equal((7, code), ((int)answer["id"], (int)answer["error"]["code"]));
        // A refused message leaves no remedy behind.
        Assert.Empty(channel.Remedies);
    }

    [Fact]
    public async Task MessageThatIsNotJsonRpcIsDroppedAndTheChannelStays()
    {
        using TestControlChannel channel = new();

        // With null params no answer comes back, yet the next request with id 2 is still answered,
        // so the channel stays open.
        Assert.Null(await channel.SendAsync(Message("session-removed", "null", 1)));

        Assert.Equal(2, (int)(await channel.SendAsync(Message("token-renewal-notification", "{\"id\":\"x\",\"timeLeft\":1}", 2)))["id"]);
    }

    /// <summary>
    /// With no id the message is a notification, as used for gateway-config-relay. For example,
    /// Message("x", "{}", 1) gives {"jsonrpc":"2.0","id":1,"method":"x","params":{}}.
    /// </summary>
    private static string Message(string method, string parameters, int? id = null) =>
        $"{{\"jsonrpc\":\"2.0\",{(id == null ? "" : $"\"id\":{id},")}\"method\":\"{method}\",\"params\":{parameters}}}";

    /// <summary>
    /// The session's claims token ("c1") and its site's entitlement token ("e1"; another site has
    /// another gateway) as JWTs that the CA signed.
    /// </summary>
    private static void SignTokens(DriverTestSession session, CertificateAuthority authority, int claimsLifetime = 3600, string site = null)
    {
        // One timestamp serves as the issue time of both tokens and as the base of their expiries.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The session's own entitlement token for its site is changed in place instead of being
        // replaced.
        EntitlementToken entitlementToken = session.Tokens.GetEntitlementToken(session.SiteName);
        entitlementToken.TokenId = "e1";
        entitlementToken.Token = authority.SignJwt(new
        {
            username = "alice",
            tokenId = "e1",
            iat = now,
            exp = now + 3600,
            site = new SiteInfo { Name = site ?? session.SiteName, Gateways = [new GatewayInfo { Name = "gw1", Host = site == null ? $"127.0.0.1:{session.Gateway.Port}" : "127.0.0.1:1" }] },
        });
        session.Tokens.AuthorizationData = session.Tokens.AuthorizationData;
        // Only the JWT carries the times, set by claimsLifetime; Info holds just the user name and
        // token id.
        session.Tokens.ClaimsToken = new ClaimsToken
        {
            Token = authority.SignJwt(new ClaimsTokenInfo { Username = "alice", TokenId = "c1", IssuedAt = now, Expires = now + claimsLifetime }),
            Info = new ClaimsTokenInfo { Username = "alice", TokenId = "c1" },
        };
    }
}
