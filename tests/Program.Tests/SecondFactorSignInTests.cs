using System.Text.Json;
using OtpNet;
using Program.Tests.TestSupport;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Xunit;

namespace Program.Tests;

public class SecondFactorSignInTests
{
    private static UiActionContract Pending(CurrentStateContract state, string type) => state.PendingActions.FirstOrDefault(action => action.Type == type);

    /// <summary>
    /// The user's password submitted: the second factor's action of the given type is pending.
    /// </summary>
    private static async Task<(ControllerSignIn SignIn, UiActionContract Action)> SignInAsync(string username, string type)
    {
        var signIn = await ControllerSignIn.StartAsync("local", writeCertificates: false);
        await signIn.Ui.StateAsync(state => Pending(state, "CredentialsLoginAction") != null);
        await signIn.Ui.InvokeAsync<object>("loginCredentials", username, username + "-password", false, false);
        var state = await signIn.Ui.StateAsync(state => Pending(state, type) != null);
        return (signIn, Pending(state, type));
    }

    [Fact]
    public async Task CodeSignsInAndTheNextSignInOnThisDeviceAsksForNone()
    {
        var (signIn, action) = await SignInAsync("dave", "LoginMfaCodeAction");
        await using var _ = signIn;
        Assert.Equal("Enter the second factor of 'authenticator'.", action.Message);
        await signIn.Ui.InvokeAsync<object>("loginMfaCode", "000000");
        var refused = await signIn.Ui.StateAsync(state => Pending(state, "LoginMfaCodeAction")?.ErrorMessage != null);
        Assert.Equal("The one-time password is not valid.", Pending(refused, "LoginMfaCodeAction").ErrorMessage);

        string secret = ((JsonElement)action.Seed).GetProperty("Secret").GetString();
        await signIn.Ui.InvokeAsync<object>("loginMfaCode", new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp());
        await signIn.Ui.StateAsync(state => state.ConnectionStatus.IsLoggedIn());
        await signIn.Run.DisposeAsync();

        await using var again = await ServiceRun.StartAsync(signIn.Run.Folder);
        await using var secondUi = await again.ConnectAsync();
        await secondUi.InvokeAsync<object>("ready", false);
        await secondUi.StateAsync(state => Pending(state, "CredentialsLoginAction") != null);
        await secondUi.InvokeAsync<object>("loginCredentials", "dave", "dave-password", false, false);
        var signedIn = await secondUi.StateAsync(state => state.ConnectionStatus.IsLoggedIn() || Pending(state, "LoginMfaCodeAction") != null);
        Assert.Null(Pending(signedIn, "LoginMfaCodeAction"));
    }

    [Fact]
    public async Task PushSignsInOnceTheControllerIsToldToApprove()
    {
        await using var signIn = (await SignInAsync("erin", "LoginMfaPushAction")).SignIn;
        var ui = signIn.Ui;

        await ui.InvokeAsync<object>("loginMfaPush");
        Assert.True(signIn.Controller.ApprovePush("erin"));
        await ui.StateAsync(state => state.ConnectionStatus.IsLoggedIn());
    }

    [Fact]
    public async Task CanceledPushIsDroppedWhenApprovedButItsCookieKept()
    {
        await using var signIn = (await SignInAsync("erin", "LoginMfaPushAction")).SignIn;
        var ui = signIn.Ui;

        await ui.InvokeAsync<object>("loginMfaPush");
        // The processing loop (four passes a second) sends the push's answer before the cancel.
        await Task.Delay(750);
        await ui.InvokeAsync<object>("cancelLogin");
        Assert.True(signIn.Controller.ApprovePush("erin"));
        var back = await ui.StateAsync(state => Pending(state, "CredentialsLoginAction") != null);
        Assert.False(back.ConnectionStatus.IsLoggedIn());

        await ui.InvokeAsync<object>("loginCredentials", "erin", "erin-password", false, false);
        var signedIn = await ui.StateAsync(state => state.ConnectionStatus.IsLoggedIn() || Pending(state, "LoginMfaPushAction") != null);
        Assert.Null(Pending(signedIn, "LoginMfaPushAction"));
    }

    [Fact]
    public async Task Fido2SignsInWithTheSecurityKeysPin()
    {
        await using var signIn = (await SignInAsync("grace", "LoginMfaFido2Action")).SignIn;
        var ui = signIn.Ui;

        await ui.InvokeAsync<object>("loginMfaFido2");
        await ui.StateAsync(state => Pending(state, "LoginMfaFido2Action")?.ErrorMessage == "Enter the PIN of your security key.");
        await ui.InvokeAsync<object>("loginMfaFido2Pin", "1234");
        await ui.StateAsync(state => state.ConnectionStatus.IsLoggedIn());
    }

    [Fact]
    public async Task RefusedRadiusCodeGetsANewChallengeAndBackReturnsToThePassword()
    {
        var (signIn, action) = await SignInAsync("frank", "LoginMfaCodeAction");
        await using var _ = signIn;
        var ui = signIn.Ui;

        await ui.InvokeAsync<object>("loginMfaCode", "wrong");
        var refused = Pending(await ui.StateAsync(state => Pending(state, "LoginMfaCodeAction")?.ErrorMessage != null), "LoginMfaCodeAction");
        Assert.Equal("The one-time password is not valid.", refused.ErrorMessage);
        Assert.NotEqual(((JsonElement)action.Seed).GetProperty("State").GetString(), ((JsonElement)refused.Seed).GetProperty("State").GetString());

        await ui.InvokeAsync<object>("triggerUserActionBack", (string)null);
        var back = await ui.StateAsync(state => Pending(state, "CredentialsLoginAction") != null);
        Assert.Null(Pending(back, "LoginMfaCodeAction"));
    }
}
