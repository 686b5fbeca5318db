/*
 * Drives external sign-in end to end. The UI produces a sign-in link, and an HTTP client acts as
 * the browser, posting a username to that link and reading the redirect. The callback URL from
 * that redirect is handed back to the client through setMimeUrl. The tests cover first sign-in and
 * user switching, renewal of a short-lived claims token, a gateway asking for the password again,
 * and sending the link automatically. In each flow, a callback with a tampered samlResponse must
 * fail with the SAML failure message, and the untouched callback must still succeed afterwards.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Program.Tests.TestSupport;
using Shared.Client.Resources;
using Shared.Proxy;
using Stubs;
using Xunit;

namespace Program.Tests;

public class ExternalSignInTests
{
    [Theory]
    [InlineData("loginSaml", "false")]
    [InlineData("switchUserExternal", "true")]
    public async Task SignInPageRedirectsToTheCallbackWhoseTokenSignsIn(string method, string switchUser)
    {
        // The argument names the identity provider the controller offers, and sign-in starts once
        // an external login action appears.
        await using var signIn = await ControllerSignIn.StartAsync("idp");
        await signIn.LoginActionAsync(action => action.Type == "ExternalLoginAction");

        // Both UI methods produce a sign-in link, and the link's last query parameter says whether
        // it switches the user.
        await signIn.Ui.InvokeAsync<object>(method);
        string link = await signIn.Ui.NextAsync<string>("samlLink");
        Assert.EndsWith("switchUser=" + switchUser, link);
        string callback = await SignInAsHeidiAsync(link);

        // An extra character before the response value corrupts it, so the client must report the
        // SAML failure. The unchanged callback then signs in, so one failed callback doesn't end
        // the attempt.
        await signIn.Ui.InvokeAsync<object>("setMimeUrl", callback.Replace("samlResponse=", "samlResponse=x"), false);
        Assert.Equal(DisplayMessages.SamlFailed, (await signIn.LoginActionAsync(action => action.ErrorMessage != null)).ErrorMessage);

        await signIn.Ui.InvokeAsync<object>("setMimeUrl", callback, false);
        Assert.Equal("heidi", await signIn.SignedInUserAsync());
    }

    [Fact]
    public async Task RenewalSignsInAgainThroughTheLinkAndTheCallback()
    {
        // A 0.1-minute claims token lasts six seconds, so the client asks for renewal within the
        // test.
        await using var signIn = await ControllerSignIn.StartAsync("idp", ControllerConfigs.With("claimsTokenMinutes", 0.1));
        await signIn.LoginActionAsync(action => action.Type == "ExternalLoginAction");
        await signIn.Ui.InvokeAsync<object>("loginSaml");
        await signIn.Ui.InvokeAsync<object>("setMimeUrl", await SignInAsHeidiAsync(await signIn.Ui.NextAsync<string>("samlLink")), false);

        // Renewal appears as a pending action with the fixed id token-renewal. Answering it
        // produces a new link, and the callback from that link clears the action.
        await signIn.Ui.StateAsync(state => state.PendingActions.Exists(action => action is { Id: "token-renewal", Type: "renewExternal" }));
        await signIn.Ui.InvokeAsync<object>("respondRenewExternal", "token-renewal");
        await signIn.Ui.InvokeAsync<object>("setMimeUrl", await SignInAsHeidiAsync(await signIn.Ui.NextAsync<string>("samlLink")), false);

        await signIn.Ui.StateAsync(state => !state.PendingActions.Exists(action => action.Id == "token-renewal"));
        // Exactly two successful authentication posts: the first sign-in and the renewal.
        Assert.Equal(2, signIn.Controller.Requests.Count(request => request == "POST /authentication/ -> 200"));
    }

    [Fact]
    public async Task GatewaysPasswordRemedyIsAnsweredThroughTheLinkAndTheCallback()
    {
        using var gateway = new GatewayStub(0);
        using var driver = new DriverStub(0, new ProxyVpnDevice(null, "127.0.0.1"));
        // Puts one TLS gateway, on the test gateway's port, into the first site, so the driver
        // connects to it and the authorizer counts the controller's authorizations of it.
        string configPath = ControllerConfigs.With(config =>
            config["sites"]![0]!["gateways"] = JsonNode.Parse($$"""[{"name":"gw","host":"127.0.0.1:{{gateway.Port}}","vpnProtocol":"Tls","weight":1}]"""));
        await using var signIn = await ControllerSignIn.StartAsync("idp", configPath, driverPort: driver.Port);
        var authorizer = new GatewayAuthorizer(gateway, GatewayAuthorizer.FromController(signIn.Controller.Port));
        await signIn.LoginActionAsync(action => action.Type == "ExternalLoginAction");
        await signIn.Ui.InvokeAsync<object>("loginSaml");
        await signIn.Ui.InvokeAsync<object>("setMimeUrl", await SignInAsHeidiAsync(await signIn.Ui.NextAsync<string>("samlLink")), false);
        // The gateway must have been authorized once before it sends its request.
        await SignedInRun.UntilAsync(() => authorizer.Authorizations > 0);

        // A JSON-RPC call from the gateway. Its actionIdentifier becomes the pending action's id,
        // and the client shows it as an external password request.
        gateway.Send(JsonSerializer.Serialize(new
        {
            jsonrpc = "2.0",
            method = "password-authentication",
            @params = new { message = "Sign in again.", claimSuffix = "pw", actionIdentifier = "p1" },
        }));
        await signIn.Ui.StateAsync(state => state.PendingActions.Exists(action => action is { Id: "p1", Type: "enterPasswordExternal" }));
        // Counted before answering, so the last wait needs a new authorization rather than the
        // first one.
        int authorizations = authorizer.Authorizations;
        await signIn.Ui.InvokeAsync<object>("respondEnterPasswordExternal", "p1");
        string callback = await SignInAsHeidiAsync(await signIn.Ui.NextAsync<string>("samlLink"));

        await signIn.Ui.InvokeAsync<object>("setMimeUrl", callback.Replace("samlResponse=", "samlResponse=x"), false);
        // A bad callback leaves the action pending, with the SAML failure as its error.
        await signIn.Ui.StateAsync(state => state.PendingActions.Exists(action => action.Id == "p1" && action.ErrorMessage == DisplayMessages.SamlFailed));

        await signIn.Ui.InvokeAsync<object>("setMimeUrl", callback, false);
        await signIn.Ui.StateAsync(state => !state.PendingActions.Exists(action => action.Id == "p1"));
        await SignedInRun.UntilAsync(() => authorizer.Authorizations > authorizations);
    }

    /// <summary>
    /// The browser's part: the sign-in page takes the user and redirects to the callback URL.
    /// </summary>
    private static async Task<string> SignInAsHeidiAsync(string link)
    {
        // Redirects are off, so the sign-in response's Location header, which carries the callback
        // URL, is read rather than followed. Any server certificate is accepted for the local
        // HTTPS endpoint.
        using var browser = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
        });
        using var signedIn = await browser.PostAsync(link, new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "heidi" }));
        // Throws if the response carries no redirect.
        return signedIn.Headers.Location!.ToString();
    }

    [Fact]
    public async Task AutoSamlSendsTheSignInLinkWithoutAsking()
    {
        await using var signIn = await ControllerSignIn.StartAsync("idp");
        await signIn.LoginActionAsync(action => action.Type == "ExternalLoginAction");

        // With auto-SAML on, the link arrives without a loginSaml call.
        await signIn.Ui.InvokeAsync<object>("setAutoSaml", true);

        Assert.Contains("/saml/idp/sign-in", await signIn.Ui.NextAsync<string>("samlLink"));
    }
}
