/*
 * These tests check sign-in from start to finish. Each one starts a controller with ControllerStub
 * and a service with ServiceRun, connects a UI, drives it with RPC calls such as ready,
 * setProvidedUrl and loginCredentials, and then waits for a currentState that matches a predicate.
 * SignInAsync holds the shared order of those calls. The last three tests skip the service and
 * call RestFetcher directly against a local HTTPS server from StartServer. They cover how HTTP
 * statuses become exceptions, how CA pinning behaves and how an unreachable host is reported.
 */
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Program.Tests.TestSupport;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Resources;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Stubs.Controller;
using Xunit;

namespace Program.Tests;

public class SignInTests
{
    /// <summary>
    /// Shared by every test in the class: StartServer issues its server certificates from this
    /// authority, and the pinned fetchers use its CaPem, so the two match unless a test brings its
    /// own authority.
    /// </summary>
    private static readonly CertificateAuthority Authority = new();

    /// <summary>
    /// Adds the profile of url (signed in as user with password, when given) and returns the first
    /// currentState that matches.
    /// </summary>
    private static async Task<CurrentStateContract> SignInAsync(ServiceRun.Ui ui, string url, string user, string password,
        Func<CurrentStateContract, bool> until, bool rememberMe = false)
    {
        // Ready comes first, then the profile URL.
        await ui.InvokeAsync<object>("ready");
        await ui.InvokeAsync<object>("setProvidedUrl", url);
        if (user != null)
        {
            // Credentials are sent only once the service shows a pending CredentialsLoginAction,
            // so loginCredentials always has an action to answer.
            await ui.StateAsync(state => state.PendingActions.Any(action => action.Type == "CredentialsLoginAction"));
            // The arguments after the password are rememberMe and false; only
            // RememberMeSignsInAgainAfterARestart passes true for rememberMe.
            await ui.InvokeAsync<object>("loginCredentials", user, password, rememberMe, false);
        }

        // StateAsync returns the first state that satisfies until, so each caller's predicate
        // decides which point of the sign-in counts as its result.
        return await ui.StateAsync(until);
    }

    /// <summary>
    /// Returns null when no login action is pending and throws if more than one is pending, so
    /// tests can use "?." and "!= null" on the result.
    /// </summary>
    private static UiActionContract LoginAction(CurrentStateContract state) =>
        state.PendingActions.SingleOrDefault(action => action.Type == "CredentialsLoginAction");

    [Fact]
    public async Task RightPasswordSignsInWhileNoDriverRuns()
    {
        using var controller = ControllerStub.Start(0);
        await using ServiceRun run = await ServiceRun.StartAsync();
        await using ServiceRun.Ui ui = await run.ConnectAsync();

        // The predicate waits for Connecting together with both pending actions and both sites, so
        // the asserts below read a complete state and not one from partway through the sign-in.
        CurrentStateContract state = await SignInAsync(ui, controller.ProfileUrl, "bob", "bob-password",
            state => state.ConnectionStatus == ConnectionStatus.Connecting && state.PendingActions.Count == 2 && state.SessionDetails.Sites.Count == 2);

        Assert.Equal("bob", state.SessionDetails.Username);
        Assert.Equal(["Office", "Lab"], state.SessionDetails.Sites.Select(site => site.Name));
        // Order() sorts the action types, so the comparison does not depend on the order the
        // service lists them in.
        Assert.Equal(["messageOfTheDay", "passwordExpiration"], state.PendingActions.Select(action => action.Type).Order());
        // The controller's request log shows that the client certificate signing request succeeded
        // during this sign-in.
        Assert.Contains("POST /certificate-authority/csr/client/ -> 200", controller.Requests);

        // Answering the message of the day must remove that action from the pending list.
        await ui.InvokeAsync<object>("respondMotd", "message-of-the-day");
        await ui.StateAsync(state => state.PendingActions.All(action => action.Type != "messageOfTheDay"));
    }

    [Fact]
    public async Task PasswordWarningOfANewClaimsTokenStaysOnePrompt()
    {
        // SignedInRun starts already signed in, with the first user's password set to expire in 5
        // days, so a password-expiration prompt is pending from the start.
        await using var run = await SignedInRun.StartAsync(config => config["users"]![0]!["passwordExpiresInDays"] = 5);
        // The count is taken before the session is removed, so the wait below can see it rise.
        int authorizations = run.Authorizer.Authorizations;

        // Removing the session makes the client authenticate again; the wait expects a second
        // successful POST /authentication/ and a new authorization.
        Assert.Equal(1, run.Gateway.Send("{\"jsonrpc\":\"2.0\",\"method\":\"session-removed\",\"params\":{\"reason\":\"removed\"}}"));
        await SignedInRun.UntilAsync(() => run.Answered("POST /authentication/ -> 200") == 2 && run.Authorizer.Authorizations > authorizations);
        // Changing a setting produces a new currentState, so the state read below comes after the
        // new claims token.
        await run.Ui.InvokeAsync<object>("setAutoStart", true);

        CurrentStateContract state = await run.NextStateAsync(state => state.Settings.AutoStart);
        // Exactly one password-expiration action must be present: the renewed claims token must
        // not add a second prompt.
        Assert.Single(state.PendingActions, action => action.Id == "password-expiration");
    }

    [Fact]
    public async Task ConfirmedMessageOfTheDayIsNotShownAgain()
    {
        using var controller = ControllerStub.Start(0);
        await using ServiceRun run = await ServiceRun.StartAsync();
        await using ServiceRun.Ui ui = await run.ConnectAsync();
        // Kept as a variable because the same predicate is used again after the second sign-in.
        Func<CurrentStateContract, bool> signedIn = state => state.ConnectionStatus == ConnectionStatus.Connecting;
        await SignInAsync(ui, controller.ProfileUrl, "alice", "alice-password",
            state => signedIn(state) && state.PendingActions.Any(action => action.Type == "messageOfTheDay"));

        await ui.InvokeAsync<object>("respondMotd", "message-of-the-day");
        // Logging out brings the login action back, and alice then signs in again without
        // rememberMe.
        await ui.InvokeAsync<object>("logout");
        await ui.StateAsync(state => LoginAction(state) != null);
        await ui.InvokeAsync<object>("loginCredentials", "alice", "alice-password", false, false);

        // The message was confirmed in the first session, so the second sign-in of the same user
        // must not offer it again.
        Assert.DoesNotContain((await ui.StateAsync(signedIn)).PendingActions, action => action.Type == "messageOfTheDay");
    }

    [Fact]
    public async Task ResumeAtTheLoginActionLeavesTheNextSignInWorking()
    {
        using var controller = ControllerStub.Start(0);
        await using ServiceRun run = await ServiceRun.StartAsync();
        await using ServiceRun.Ui ui = await run.ConnectAsync();
        // With no user, the helper stops as soon as the login action appears.
        await SignInAsync(ui, controller.ProfileUrl, null, null, state => LoginAction(state) != null);

        // Resuming while the login action is waiting must not stop a later credential sign-in from
        // reaching the message of the day.
        await ui.InvokeAsync<object>("resume");
        await ui.InvokeAsync<object>("loginCredentials", "alice", "alice-password", false, false);
        await ui.StateAsync(state => state.PendingActions.Any(action => action.Type == "messageOfTheDay"));
    }

    [Fact]
    public async Task DeviceClaimsChangedBeforeARefusedSignInIsTriedAgainLeaveTheRefusalShown()
    {
        // The flag file sits in a fresh temporary directory and does not exist yet; the
        // controller's on-demand claim named flag reports whether it exists.
        string flag = Path.Combine(Directory.CreateTempSubdirectory("claims-").FullName, "flag");
        using var controller = ControllerStub.Start(0, ControllerConfigs.With(config =>
        {
            // With no licensed users every credential sign-in is refused with 402, as the licence
            // case of RefusedSignInShowsWhy also shows.
            config["licensedUsers"] = 0;
            config["onDemandClaims"] = new JsonArray(new JsonObject { ["name"] = "flag", ["command"] = "fileExists", ["args"] = new JsonArray(flag) });
        }));
        await using ServiceRun run = await ServiceRun.StartAsync();
        await using ServiceRun.Ui ui = await run.ConnectAsync();
        await SignInAsync(ui, controller.ProfileUrl, "alice", "alice-password", state => LoginAction(state)?.ErrorCode == 402);
        // The error is cleared first, so the later wait for an ErrorMessage can only be met by the
        // retry's refusal.
        await ui.InvokeAsync<object>("removeLoginError");
        await ui.StateAsync(state => LoginAction(state) is { ErrorMessage: null });

        // Creating the file changes the device claim between the two attempts.
        File.WriteAllText(flag, "");
        await ui.InvokeAsync<object>("loginCredentials", "alice", "alice-password", false, false);
        // The retry, with changed claims, must still show the 402 refusal.
        Assert.Equal(402, LoginAction(await ui.StateAsync(state => LoginAction(state)?.ErrorMessage != null)).ErrorCode);
    }

    [Fact]
    public async Task CancelAutoLoginBeforeItBeginsLeavesTheLoginActionWaiting()
    {
        using var controller = ControllerStub.Start(0);
        // The service starts from a folder that already holds the controller's profile, so no
        // setProvidedUrl is sent.
        await using ServiceRun run = await ServiceRun.StartAsync(ServiceRun.ProfilesFolder(controller.ProfileUrl));
        await using ServiceRun.Ui ui = await run.ConnectAsync();

        await ui.InvokeAsync<object>("ready");
        await ui.InvokeAsync<object>("cancelAutoLogin");
        await ui.StateAsync(state => LoginAction(state) != null);
        // The one-second pause gives a cancelled sign-in time to send a request; the controller's
        // log must still hold no POST /authentication/ afterwards.
        await Task.Delay(1000);

        Assert.DoesNotContain(controller.Requests, request => request.StartsWith("POST /authentication/"));
    }

    [Fact]
    public async Task ServiceSignsInWithItsSettingsCredentialsWithoutTheUi()
    {
        using var controller = ControllerStub.Start(0);
        string folder = ServiceRun.ProfilesFolder(controller.ProfileUrl);
        // The service gets bob's credentials through its own settings.
        await using ServiceRun run = await ServiceRun.StartAsync(folder, serviceUser: ("bob", "bob-password"));
        await using ServiceRun.Ui ui = await run.ConnectAsync();
        // The UI sends no credentials, so the username can only come from the service's settings.
        await ui.InvokeAsync<object>("ready", false);

        Assert.Equal("bob", (await ui.StateAsync(state => state.SessionDetails?.Username != null)).SessionDetails.Username);
    }

    [Fact]
    public async Task WrongPasswordShowsOnTheLoginActionUntilRemoveLoginError()
    {
        using var controller = ControllerStub.Start(0);
        await using ServiceRun run = await ServiceRun.StartAsync();
        await using ServiceRun.Ui ui = await run.ConnectAsync();

        // A wrong password stops the helper at the login action once an ErrorMessage is set.
        CurrentStateContract state = await SignInAsync(ui, controller.ProfileUrl, "alice", "wrong", state => LoginAction(state)?.ErrorMessage != null);

        Assert.Equal(DisplayMessages.InvalidPassword, LoginAction(state).ErrorMessage);
        // The error stays on the action until the UI removes it.
        await ui.InvokeAsync<object>("removeLoginError");
        await ui.StateAsync(state => LoginAction(state) is { ErrorMessage: null });
    }

    [Theory]
    [InlineData("fingerprint")]
    [InlineData("identity provider")]
    [InlineData("stopped")]
    [InlineData("licence")]
    public async Task RefusedSignInShowsWhy(string refusal)
    {
        // Only the licence case runs with no licensed users; the other cases use 2.
        using var controller = ControllerStub.Start(0, ControllerConfigs.With("licensedUsers", refusal == "licence" ? 0 : 2));
        // Each refusal changes one input: the URL's ca value, the idp name, whether the controller
        // is running, or the licence count.
        string url = refusal switch
        {
            "fingerprint" => Regex.Replace(controller.ProfileUrl, "ca=[0-9a-f]+", "ca=" + new string('0', 64)),
            "identity provider" => controller.ProfileUrl.Replace("idp=local", "idp=nosuch"),
            _ => controller.ProfileUrl,
        };
        if (refusal == "stopped")
        {
            // Disposing the controller before the service starts leaves its URL unreachable.
            controller.Dispose();
        }

        await using ServiceRun run = await ServiceRun.StartAsync();
        await using ServiceRun.Ui ui = await run.ConnectAsync();
        // Only the licence case sends credentials; the other cases are refused before any login,
        // so the user is null.
        UiActionContract loginAction = LoginAction(await SignInAsync(ui, url, refusal == "licence" ? "alice" : null, "alice-password",
            state => LoginAction(state)?.ErrorMessage != null));

        Assert.Contains(refusal switch
        {
            "fingerprint" => DisplayMessages.InvalidCertificateError,
            "identity provider" => DisplayMessages.InvalidIdentityProvider,
            "stopped" => "cannot be reached",
            _ => DisplayMessages.LicenseError,
        }, loginAction.ErrorMessage);
        // Only the licence refusal carries an HTTP code, 402; the other refusals report 0.
        Assert.Equal(refusal == "licence" ? 402 : 0, loginAction.ErrorCode);
    }

    [Fact]
    public async Task RememberMeSignsInAgainAfterARestart()
    {
        using var controller = ControllerStub.Start(0);
        string folder;
        // The first run sits in its own using block, so it is disposed before the restarted run
        // opens the same folder.
        await using (ServiceRun run = await ServiceRun.StartAsync())
        {
            folder = run.Folder;
            await using ServiceRun.Ui ui = await run.ConnectAsync();
            // rememberMe is true here, which lets the restarted service sign in without new
            // credentials.
            await SignInAsync(ui, controller.ProfileUrl, "alice", "alice-password", state => state.ConnectionStatus == ConnectionStatus.Connecting, true);
        }

        await using ServiceRun restarted = await ServiceRun.StartAsync(folder);
        await using ServiceRun.Ui restartedUi = await restarted.ConnectAsync();
        await restartedUi.InvokeAsync<object>("ready");

        // After the restart only ready is sent, yet the service reaches Connecting as alice.
        CurrentStateContract state = await restartedUi.StateAsync(state => state.ConnectionStatus == ConnectionStatus.Connecting);
        Assert.Equal("alice", state.SessionDetails.Username);

        // Logout forgets them.
        await restartedUi.InvokeAsync<object>("logout");
        await restartedUi.StateAsync(state => LoginAction(state) != null);
        // After logout the stored password must be gone from the secure-storage file in the data
        // folder.
        Assert.DoesNotContain("alice-password", File.ReadAllText(Path.Combine(folder, "data", "secure-storage.json")));
    }
    /// <summary>
    /// An HTTPS server on a free port whose certificate the given CA issued.
    /// </summary>
    private static WebApplication StartServer(CertificateAuthority authority, RequestDelegate answer)
    {
        // The slim builder with logging providers cleared keeps Kestrel's output out of the test
        // log.
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        // Port 0 lets the system choose a free port, and server.Urls reports the one actually
        // bound.
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(authority.CreateServerCertificate())));
        var app = builder.Build();
        // Every request goes to answer; Start returns once the server is listening, without
        // blocking.
        app.Run(answer);
        app.Start();
        return app;
    }

    [Theory]
    [InlineData(303, typeof(HttpSeeOtherException))]
    [InlineData(401, typeof(HttpUnauthorizedException))]
    [InlineData(402, typeof(HttpLicenseException))]
    [InlineData(404, typeof(HttpNotFoundException))]
    [InlineData(405, typeof(HttpNotAllowedException))]
    [InlineData(406, typeof(HttpNotAcceptableException))]
    [InlineData(412, typeof(HttpPreconditionFailedException))]
    [InlineData(500, typeof(HttpInternalServerError))]
    [InlineData(409, typeof(HttpException))]
    public async Task FetcherTurnsStatusesIntoTheirExceptions(int status, Type exceptionType)
    {
        // The server answers every request with the given status and the same JSON body.
        await using var server = StartServer(Authority, async context =>
        {
            context.Response.StatusCode = status;
            await context.Response.WriteAsync("{\"message\":\"refused\"}");
        });
        using var fetcher = new RestFetcher(new Uri(server.Urls.First()), Authority.CaPem, 5, () => null, 1);

        // Assert.Throws with a Type requires that exact type, so 409, which has no exception of
        // its own, must come out as a plain HttpException and not a subclass.
        var exception = Assert.Throws(exceptionType, () => fetcher.Fetch<object, object>("GET:/anything", null, null, 0));

        // Every expected type is an HttpException, so this cast would only fail if the type
        // assertion had already failed.
        var httpException = (HttpException)exception;
        Assert.Equal(status, httpException.StatusCode);
        Assert.Equal("{\"message\":\"refused\"}", httpException.Body);
        // Message is read from the body's message field: here the body holds "refused".
        Assert.Equal("refused", httpException.Message);
    }

    [Fact]
    public async Task FetcherAcceptsOnlyTheCaItIsPinnedTo()
    {
        using var otherAuthority = new CertificateAuthority();
        // This server answers every path with the same certificate JSON.
        await using var server = StartServer(Authority, context => context.Response.WriteAsync("{\"certificate\":\"pem\"}"));
        var url = new Uri(server.Urls.First());

        // Pinned to the authority that issued the server's certificate, both Connect and Fetch
        // succeed.
        using var pinned = new RestFetcher(url, Authority.CaPem, 5, () => null, 1);
        pinned.Connect();
        Assert.Equal("pem", pinned.Fetch<Shared.Client.Logic.Components.Controller.Contracts.CertificateContract, object>("GET:/ca", null, null, 0).Certificate);

        // With a null CA the fetcher does no pinning and still reads the answer.
        using var unpinned = new RestFetcher(url, null, 5, () => null, 1);
        Assert.Equal("pem", unpinned.Fetch<Shared.Client.Logic.Components.Controller.Contracts.CertificateContract, object>("GET:/ca", null, null, 0).Certificate);

        // Pinned to a different authority, both Connect and Fetch throw a
        // CertificateInvalidException with InvalidCa set.
        using var wronglyPinned = new RestFetcher(url, otherAuthority.CaPem, 5, () => null, 1);
        Assert.True(Assert.Throws<CertificateInvalidException>(() => wronglyPinned.Connect()).InvalidCa);
        Assert.True(Assert.Throws<CertificateInvalidException>(() => wronglyPinned.Fetch<object, object>("GET:/ca", null, null, 0)).InvalidCa);
    }

    [Fact]
    public void FetcherReportsAnUnreachableControllerAsIOException()
    {
        // Binding to port 0 and then stopping yields a port with nothing listening on it.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var fetcher = new RestFetcher(new Uri($"https://127.0.0.1:{port}/"), null, 5, () => null, 1);

        var exception = Assert.Throws<IOException>(() => fetcher.Fetch<object, object>("GET:/ca", null, null, 0));

        Assert.IsNotType<CertificateInvalidException>(exception);
        // The message contains the same text that the stopped-controller case of
        // RefusedSignInShowsWhy looks for.
        Assert.Contains("cannot be reached", exception.Message);
        Assert.Throws<IOException>(() => fetcher.Connect());
    }
}
