using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources.AuthenticationDisplayStrategy;
using Shared.Client.Tokens;
using Stubs.Controller;
using Xunit;

namespace Program.Tests.TestSupport;

/// <summary>
/// A user signed in to an in-process controller stand-in the way the session does it, and the
/// user action life cycle that ConnectedLogicFactory makes for the session, fed remedies as a
/// gateway's control channel receiver feeds them.
/// </summary>
public sealed class RemedySession : IAsyncDisposable
{
    private RemedySession(ControllerStub controller, TokenProvider tokens, DeviceClaimsHandler deviceClaims, ActionCenter actionCenter, UserActionLifeCycleLogic logic)
    {
        Controller = controller;
        Tokens = tokens;
        DeviceClaims = deviceClaims;
        ActionCenter = actionCenter;
        Logic = logic;
    }

    public ControllerStub Controller { get; }
    public TokenProvider Tokens { get; }
    public DeviceClaimsHandler DeviceClaims { get; }
    public ActionCenter ActionCenter { get; }
    public UserActionLifeCycleLogic Logic { get; }

    public static async Task<RemedySession> StartAsync(string username = "alice")
    {
        var controller = ControllerStub.Start(0);
        var profile = Profile.FromUrl(controller.ProfileUrl);
        var storage = new TestSecureStorage();
        var tokens = new TokenProvider();
        var deviceClaims = new DeviceClaimsHandler();
        var certificates = new Shared.Client.Logic.Provider.CertificateProvider(storage, tokens);
        var controllerApi = new ControllerApi(storage, new SystemInformationProvider(), certificates, tokens,
            new Setup(Directory.CreateTempSubdirectory("remedies-").FullName), deviceClaims, new OverrideSrcIpProvider(), 10);
        var loginApi = new ControllerLoginApi(controllerApi, certificates, storage, tokens, false);
        loginApi.InitializeController(profile.ControllerUrl, profile.CaFingerprint, profile.IdentityProvider.Name, null, out var identityProvider, out _, out _);
        ((CredentialProvider)identityProvider).Credentials = new Credentials { Username = username, Password = username + "-password" };
        ((CredentialProvider)identityProvider).RememberMe = true;
        var loginData = new LoginData { ControllerUrl = profile.ControllerUrl, IdentityProvider = identityProvider };
        await loginApi.LoginAsync(loginData, new AuthenticationDisplayMessages());

        var actionCenter = new ActionCenter(new ShortcutHandler());
        var factory = new ConnectedLogicFactory(tokens, certificates, controllerApi, actionCenter, null, deviceClaims, null, "127.0.0.1", 0);
        return new RemedySession(controller, tokens, deviceClaims, actionCenter, factory.CreateUserActionLifeCycleLogic(loginData));
    }

    public Task ConsumeAsync(Remedy remedy) => Logic.ConsumeAsync(remedy, new ConsumableProperties());

    public T Pending<T>(string id) where T : UserAction => ActionCenter.GetUserActionFromId(id) as T;

    /// <summary>
    /// Runs the life cycle's passes, as the session does, until the condition holds.
    /// </summary>
    public async Task ProcessUntilAsync(Func<bool> condition)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "Timed out");
            await Logic.ProcessAsync();
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Logic.DisposeAsync();
        Controller.Dispose();
    }
}
