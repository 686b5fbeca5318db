using System.Text.Json.Nodes;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Proxy;
using Stubs;
using Stubs.Controller;
using Xunit;

namespace Program.Tests.TestSupport;

/// <summary>
/// The client service signed in as alice, with the controller, driver and gateway stand-ins
/// in-process: the controller's one site "Office" has its gateway at the gateway stand-in, which
/// authorizes with the controller's tokens, and two apps; the controller has the second-factor
/// providers of stubs/controller.json. Each user's password is "pw".
/// </summary>
public sealed class SignedInRun : IAsyncDisposable
{
    private SignedInRun(ControllerStub controller, GatewayStub gateway, DriverStub driver, ServiceRun service, ServiceRun.Ui ui)
    {
        Controller = controller;
        Gateway = gateway;
        Driver = driver;
        Service = service;
        Ui = ui;
    }

    public ControllerStub Controller { get; }
    public GatewayStub Gateway { get; }
    public GatewayAuthorizer Authorizer { get; private init; }
    public DriverStub Driver { get; }
    public ServiceRun Service { get; }
    public ServiceRun.Ui Ui { get; }

    /// <summary>
    /// The last currentState seen.
    /// </summary>
    public CurrentStateContract State { get; private set; }

    /// <summary>
    /// configure changes the controller's config; without untilSiteUp, returns once the
    /// credentials are sent.
    /// </summary>
    public static async Task<SignedInRun> StartAsync(Action<JsonObject> configure = null, string user = "alice", bool rememberMe = true,
        bool untilSiteUp = true)
    {
        GatewayStub gateway = new(0);
        DriverStub driver = new(0, new ProxyVpnDevice(null, "127.0.0.1"));
        string configPath = Path.Combine(Directory.CreateTempSubdirectory("controller-").FullName, "controller.json");
        JsonObject config = JsonNode.Parse($$"""
            {"profileName":"Test","licensedUsers":5,"claimsTokenMinutes":60,"entitlementTokenMinutes":60,
             "identityProviders":[{"id":"3f0b8c52-6d0e-4c2a-9a55-0d5a3c1e7b01","name":"local","type":"Credentials"}],
             "mfaProviders":[{"id":"0b6a1c2d-3e4f-4a5b-8c6d-7e8f9a0b1c01","name":"authenticator","type":"Secret"},
               {"id":"0b6a1c2d-3e4f-4a5b-8c6d-7e8f9a0b1c02","name":"radius","type":"RadiusChallenge"},
               {"id":"0b6a1c2d-3e4f-4a5b-8c6d-7e8f9a0b1c03","name":"push","type":"Push"},
               {"id":"0b6a1c2d-3e4f-4a5b-8c6d-7e8f9a0b1c04","name":"security-key","type":"Fido2"}],
             "users":[{"username":"alice","password":"pw","identityProvider":"local","policies":["staff"]}],
             "sites":[{"id":"8d2f7e41-3b6a-4f0e-b1c9-5e4a2d7c9f10","name":"Office","description":"The office",
               "gateways":[{"name":"gw","host":"127.0.0.1:{{gateway.Port}}","vpnProtocol":"Tls","weight":1}],
               "routes":["10.10.0.0/16"],"ipv4Network":"10.250.1.0/24","entitlements":[{"policyNames":["staff"],
                 "apps":{"wiki":{"name":"Wiki","url":"https://wiki.office.test/"},"desktop":{"name":"Desktop","url":"rdp://desktop.office.test"} } }]}]}
            """)!.AsObject();
        configure?.Invoke(config);
        File.WriteAllText(configPath, config.ToJsonString());
        ControllerStub controller = ControllerStub.Start(0, configPath);
        GatewayAuthorizer authorizer = new(gateway, GatewayAuthorizer.FromController(controller.Port));
        ServiceRun service = await ServiceRun.StartAsync(driverPort: driver.Port);
        ServiceRun.Ui ui = await service.ConnectAsync();
        SignedInRun run = new(controller, gateway, driver, service, ui) { Authorizer = authorizer };
        await ui.InvokeAsync<object>("ready");
        await ui.InvokeAsync<object>("setProvidedUrl", controller.ProfileUrl);
        await run.NextStateAsync(state => state.PendingActions.Any(action => action.Type == "CredentialsLoginAction"));
        await ui.InvokeAsync<object>("loginCredentials", user, "pw", rememberMe);
        if (untilSiteUp)
        {
            await run.NextStateAsync(state => run.SiteStatus(state) == "up");
        }

        return run;
    }

    public string SiteStatus(CurrentStateContract state) =>
        state.SessionDetails?.Sites.SingleOrDefault(site => site.Name == "Office")?.Status;

    /// <summary>
    /// The first currentState from now on for which the condition holds.
    /// </summary>
    public async Task<CurrentStateContract> NextStateAsync(Func<CurrentStateContract, bool> condition)
    {
        while (true)
        {
            CurrentStateContract state = State = await Ui.NextAsync<CurrentStateContract>("currentState");
            if (condition(state))
            {
                return state;
            }
        }
    }

    /// <summary>
    /// The last currentState when the condition holds for it, else the next one for which it does.
    /// </summary>
    public async Task<CurrentStateContract> WaitForAsync(Func<CurrentStateContract, bool> condition) =>
        State != null && condition(State) ? State : await NextStateAsync(condition);

    /// <summary>
    /// Polls what only the stand-ins or the data folder show.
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
        Driver.Dispose();
        Gateway.Dispose();
        Controller.Dispose();
    }
}
