using Program.Tests.TestSupport;
using Shared.Client.Resources;
using Xunit;

namespace Program.Tests;

public class ExternalSignInTests
{
    [Theory]
    [InlineData("loginSaml", "false")]
    [InlineData("switchUserExternal", "true")]
    public async Task SignInPageRedirectsToTheCallbackWhoseTokenSignsIn(string method, string switchUser)
    {
        await using var signIn = await ControllerSignIn.StartAsync("idp");
        await signIn.LoginActionAsync(action => action.Type == "ExternalLoginAction");

        await signIn.Ui.InvokeAsync<object>(method);
        string link = await signIn.Ui.NextAsync<string>("samlLink");
        Assert.EndsWith("switchUser=" + switchUser, link);
        string callback = await SignInAsHeidiAsync(link);

        await signIn.Ui.InvokeAsync<object>("setMimeUrl", callback.Replace("samlResponse=", "samlResponse=x"), false);
        Assert.Equal(DisplayMessages.SamlFailed, (await signIn.LoginActionAsync(action => action.ErrorMessage != null)).ErrorMessage);

        await signIn.Ui.InvokeAsync<object>("setMimeUrl", callback, false);
        Assert.Equal("heidi", await signIn.SignedInUserAsync());
    }

    [Fact]
    public async Task RenewalSignsInAgainThroughTheLinkAndTheCallback()
    {
        await using var signIn = await ControllerSignIn.StartAsync("idp", ControllerConfigs.With("claimsTokenMinutes", 0.1));
        await signIn.LoginActionAsync(action => action.Type == "ExternalLoginAction");
        await signIn.Ui.InvokeAsync<object>("loginSaml");
        await signIn.Ui.InvokeAsync<object>("setMimeUrl", await SignInAsHeidiAsync(await signIn.Ui.NextAsync<string>("samlLink")), false);

        await signIn.Ui.StateAsync(state => state.PendingActions.Exists(action => action is { Id: "token-renewal", Type: "renewExternal" }));
        await signIn.Ui.InvokeAsync<object>("respondRenewExternal", "token-renewal");
        await signIn.Ui.InvokeAsync<object>("setMimeUrl", await SignInAsHeidiAsync(await signIn.Ui.NextAsync<string>("samlLink")), false);

        await signIn.Ui.StateAsync(state => !state.PendingActions.Exists(action => action.Id == "token-renewal"));
        Assert.Equal(2, signIn.Controller.Requests.Count(request => request == "POST /authentication/ -> 200"));
    }

    /// <summary>
    /// The browser's part: the sign-in page takes the user and redirects to the callback URL.
    /// </summary>
    private static async Task<string> SignInAsHeidiAsync(string link)
    {
        using var browser = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
        });
        using var signedIn = await browser.PostAsync(link, new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "heidi" }));
        return signedIn.Headers.Location!.ToString();
    }

    [Fact]
    public async Task AutoSamlSendsTheSignInLinkWithoutAsking()
    {
        await using var signIn = await ControllerSignIn.StartAsync("idp");
        await signIn.LoginActionAsync(action => action.Type == "ExternalLoginAction");

        await signIn.Ui.InvokeAsync<object>("setAutoSaml", true);

        Assert.Contains("/saml/idp/sign-in", await signIn.Ui.NextAsync<string>("samlLink"));
    }
}
