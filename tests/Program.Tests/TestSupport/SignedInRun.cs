using System.Text.Json.Nodes;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Stubs.Controller;

namespace Program.Tests.TestSupport;

/// <summary>
/// The controller stand-in in-process, with its config changed from stubs/controller.json; the
/// service started the README's way, a UI, and the profile of the controller added and signed in.
/// </summary>
public sealed class SignedInRun : IAsyncDisposable
{
    private SignedInRun(ControllerStub controller, ServiceRun service, ServiceRun.Ui ui)
    {
        Controller = controller;
        Service = service;
        Ui = ui;
    }

    public ControllerStub Controller { get; }

    public ServiceRun Service { get; }

    public ServiceRun.Ui Ui { get; }

    /// <summary>
    /// The last currentState seen.
    /// </summary>
    public CurrentStateContract State { get; private set; }

    /// <summary>
    /// Without untilSignedIn, returns once the credentials are sent.
    /// </summary>
    public static async Task<SignedInRun> StartAsync(Action<JsonObject> configure, string user = "alice", bool rememberMe = true,
        bool untilSignedIn = true)
    {
        JsonObject config = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "controller.json")))!.AsObject();
        configure(config);
        string folder = Directory.CreateTempSubdirectory("client-signed-in-").FullName;
        string configPath = Path.Combine(folder, "controller.json");
        File.WriteAllText(configPath, config.ToJsonString());
        var controller = ControllerStub.Start(0, configPath);
        var service = await ServiceRun.StartAsync(folder);
        var run = new SignedInRun(controller, service, await service.ConnectAsync());
        await run.Ui.InvokeAsync<object>("ready");
        await run.Ui.InvokeAsync<object>("setProvidedUrl", run.Controller.ProfileUrl);
        await run.WaitForAsync(state => state.PendingActions.Any(action => action.Type == "CredentialsLoginAction"));
        await run.Ui.InvokeAsync<object>("loginCredentials", user, user + "-password", rememberMe, false);
        await run.WaitForAsync(state => !untilSignedIn
                                        || state.ConnectionStatus is ConnectionStatus.Connecting or ConnectionStatus.Connected or ConnectionStatus.Idle
                                        && state.SessionDetails.Username == user);
        return run;
    }

    public async Task<CurrentStateContract> WaitForAsync(Func<CurrentStateContract, bool> condition)
    {
        while (State == null || !condition(State))
        {
            State = await Ui.NextAsync<CurrentStateContract>("currentState");
        }

        return State;
    }

    /// <summary>
    /// Polls what only the stand-in or the data folder shows.
    /// </summary>
    public static async Task UntilAsync(Func<bool> condition)
    {
        DateTime end = DateTime.UtcNow + ServiceRun.Timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > end)
            {
                throw new TimeoutException("The condition did not come true.");
            }

            await Task.Delay(100);
        }
    }

    public int Answered(string request) => Controller.Requests.Count(answered => answered == request);

    public async ValueTask DisposeAsync()
    {
        await Ui.DisposeAsync();
        await Service.DisposeAsync();
        Controller.Dispose();
    }
}
