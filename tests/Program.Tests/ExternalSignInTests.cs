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
        using var browser = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
        });
        using var signedIn = await browser.PostAsync(link, new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "heidi" }));
        string callback = signedIn.Headers.Location!.ToString();

        await signIn.Ui.InvokeAsync<object>("setMimeUrl", callback.Replace("samlResponse=", "samlResponse=x"), false);
        Assert.Equal(DisplayMessages.SamlFailed, (await signIn.LoginActionAsync(action => action.ErrorMessage != null)).ErrorMessage);

        await signIn.Ui.InvokeAsync<object>("setMimeUrl", callback, false);
        Assert.Equal("heidi", await signIn.SignedInUserAsync());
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
