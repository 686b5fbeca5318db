using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Stubs.Controller;

namespace Program.Tests.TestSupport;

/// <summary>
/// The controller stand-in and the service, both in-process, with a UI connected and the profile
/// of one of the controller's identity providers added; the certificates of the controller's
/// certificate users are in the service's certificate folder.
/// </summary>
public sealed class ControllerSignIn : IAsyncDisposable
{
    private ControllerSignIn(ControllerStub controller, ServiceRun run, ServiceRun.Ui ui)
    {
        Controller = controller;
        Run = run;
        Ui = ui;
    }

    public ControllerStub Controller { get; }

    public ServiceRun Run { get; }

    public ServiceRun.Ui Ui { get; }

    public string CertificateFolder => Path.Combine(Run.DataFolder, "certificates");

    public static async Task<ControllerSignIn> StartAsync(string identityProvider, string configPath = null, bool writeCertificates = true,
        int? driverPort = null)
    {
        var controller = ControllerStub.Start(0, configPath);
        ServiceRun run = await ServiceRun.StartAsync(driverPort: driverPort);
        var signIn = new ControllerSignIn(controller, run, await run.ConnectAsync());
        if (writeCertificates)
        {
            controller.WriteUserCertificates(signIn.CertificateFolder);
        }

        await signIn.Ui.InvokeAsync<object>("setProvidedUrl", controller.ProfileUrlOf(identityProvider));
        return signIn;
    }

    /// <summary>
    /// The login action of the next state in which it matches.
    /// </summary>
    public async Task<UiActionContract> LoginActionAsync(Func<UiActionContract, bool> matches)
    {
        CurrentStateContract state = await Ui.StateAsync(state => state.PendingActions.Exists(action => action.Type.EndsWith("LoginAction") && matches(action)));
        return state.PendingActions.Find(action => action.Type.EndsWith("LoginAction"));
    }

    public async Task<string> SignedInUserAsync() =>
        (await Ui.StateAsync(state => state.SessionDetails?.Username != null)).SessionDetails.Username;

    public async ValueTask DisposeAsync()
    {
        await Ui.DisposeAsync();
        await Run.DisposeAsync();
        Controller.Dispose();
    }
}
