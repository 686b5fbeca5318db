/*
 * Checks what the controller's configuration does on the client. Client settings override the
 * user's own choices, and a proxy auto-config script reaches the driver's proxy settings. Forced
 * profile configurations replace the profiles at once, while unforced ones wait for the user's
 * consent. A stored configuration is kept only while it still changes the profiles of the
 * collective that sent it. Most tests edit the controller's JSON configuration through a callback
 * before the signed-in run starts, then wait on the UI state until the expected shape appears.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Program.Tests.TestSupport;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Proxy;
using Xunit;

namespace Program.Tests;

/// <summary>
/// Client settings and profile configurations that the controller stand-in hands down.
/// </summary>
public class ControllerSettingsTests
{
    /// <summary>
    /// Builds a configuration callback that puts the given profile URLs under admin control, with
    /// force deciding whether they apply without asking. It also adds a second local user, so the
    /// theory below can sign in as either user. It fails if the configuration has no "users" array.
    /// </summary>
    private static Action<JsonObject> Profiles(bool force, params string[] profiles) => config =>
    {
        config["profileSettings"] = new JsonObject
        {
            ["controlledByAdmin"] = true,
            ["force"] = force,
            ["profiles"] = new JsonArray(profiles.Select(profile => JsonValue.Create(profile)).ToArray<JsonNode>()),
        };
        ((JsonArray)config["users"]!).Add(new JsonObject { ["username"] = "dave", ["password"] = "pw", ["identityProvider"] = "local" });
    };

    /// <summary>
    /// Names are sorted before the comparison, so callers must pass the expected names in sorted
    /// order, as with "Lab", "Office".
    /// </summary>
    private static bool HasProfiles(CurrentStateContract state, params string[] names) =>
        state.Profiles.Select(profile => profile.Name).Order().SequenceEqual(names);

    [Fact]
    public async Task ClientSettingsOverruleTheUserAndShow()
    {
        await using var run = await SignedInRun.StartAsync(config =>
        {
            // The controller turns keep-me-signed-in off and auto-start on. The checks below read
            // both the reported client settings and the effective settings, which must follow
            // them.
            config["clientSettings"] = new JsonObject { ["keepMeSignedIn"] = "Disabled", ["autoStart"] = "Enabled" };
            config["helpUrl"] = "https://help.test/";
        });

        // Waits for the help address from the same configuration, then reads the client settings
        // from that state.
        var state = await run.WaitForAsync(state => state.HelpUrl == "https://help.test/");

        Assert.Equal((Toggle.Disabled, Toggle.Enabled), (state.ClientSettings.KeepMeSignedIn, state.ClientSettings.AutoStart));
        Assert.True(state.Settings.AutoStart);
        // With keep-me-signed-in disabled, no credentials for the selected profile are found in
        // the service's data folder.
        Assert.Null(new FileSecureStorage(run.Service.DataFolder).FetchCredentials(state.SelectedProfile));
    }

    [Fact]
    public async Task PolicyProxyAutoConfigScriptReachesTheDriversDevice()
    {
        // The test only checks that this exact text arrives, so what the script returns doesn't
        // matter.
        const string script = "function FindProxyForURL(url, host) { return \"DIRECT\"; }";
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS pick a free loopback port, and the real address is read back from
        // Urls once the server has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var pacServer = builder.Build();
        // Every request is answered with the script whatever its path, so the /proxy.pac path
        // appended below needs no route.
        pacServer.Run(context => context.Response.WriteAsync(script));
        await pacServer.StartAsync();

        await using var run = await SignedInRun.StartAsync(config => config["proxyAutoConfigUrl"] = pacServer.Urls.First() + "/proxy.pac");

        // The script text, after the pac-script keyword, appearing in the Office profile's proxy
        // settings shows the client fetched it from the configured address and passed it on.
        await SignedInRun.UntilAsync(() => SdpProxyWrapper.GetSettings("Office").Contains("pac-script " + script));
    }

    [Theory]
    [InlineData("alice")]
    [InlineData("dave")]
    public async Task ForcedConfigurationReplacesTheProfilesAtOnce(string user)
    {
        // The theory runs as both users, so forcing must not depend on who signed in. untilSiteUp
        // is false, so the start doesn't wait for a site before the profiles are checked.
        await using var run = await SignedInRun.StartAsync(Profiles(true, "idp=local&name=Office", "idp=local&name=Lab"), user, untilSiteUp: false);

        await run.WaitForAsync(state => HasProfiles(state, "Lab", "Office"));
    }

    [Fact]
    public async Task UnforcedConfigurationWaitsForTheUser()
    {
        await using var run = await SignedInRun.StartAsync(Profiles(false, "idp=local&name=Office"));
        // While the prompt is pending, the profile list still holds only the original profile,
        // named Test.
        var prompt = (await run.WaitForAsync(state => state.PendingActions.Any(action => action.Type == "profileConfigurationUpdate")))
            .PendingActions.Single(action => action.Type == "profileConfigurationUpdate");
        Assert.True(HasProfiles(run.State, "Test"));

        // Answering the prompt by its id accepts the configuration. The wait below needs both the
        // new profiles and the prompt's removal.
        await run.Ui.InvokeAsync<object>("respondProfileConfigurationUpdate", prompt.Id);

        await run.WaitForAsync(state => HasProfiles(state, "Office") && state.PendingActions.All(action => action.Type != "profileConfigurationUpdate"));
    }

    [Fact]
    public async Task ConfigurationIsKeptOnlyWhileItChangesTheCollectivesProfiles()
    {
        // A new temporary folder, so Setup and the settings manager start with nothing on disk.
        string folder = Directory.CreateTempSubdirectory("client-setup-").FullName;
        // The two controllers differ by port and by the 64-character CA thumbprint in the URL. The
        // collective below matches the first by thumbprint and host.
        string ours = "https://127.0.0.1:1/?ca=" + new string('a', 64);
        string other = "https://127.0.0.1:2/?ca=" + new string('b', 64);
        var setup = new Setup(folder);
        setup.Profiles.AddRange([Profile.FromUrl(ours + "&idp=local&name=Old"), Profile.FromUrl(other + "&idp=local&name=Other")]);
        var settings = new FileSettingsManager(folder);
        var setupLogic = new SetupLogic(setup, new SessionCollection(), settings);
        var collective = new ConfiguringCollectiveIdentifier(new string('a', 64), "127.0.0.1");
        // The configuration names only a replacement for the first controller's profile, so the
        // other collective's profile must survive.
        var configuration = new ProfileSettingsContract { ControlledByAdmin = true, Profiles = [ours + "&idp=local&name=New"] };

        // Returns true because the configuration changes the profiles, and the collective's
        // thumbprint is recorded as admin-controlled.
        Assert.True(setupLogic.HandleProfileConfiguration(configuration, collective, false));
        Assert.Equal([collective.CaSha256ThumbprintLower], settings.ProfilesControlledByAdminCollectives);
        // A new SetupLogic over a freshly loaded Setup applies the configuration from disk, so the
        // result comes from what was persisted.
        await new SetupLogic(new Setup(folder), new SessionCollection(), settings).ApplyProfileConfigurationsFromDiskAsync();

        var applied = new Setup(folder);
        Assert.Equal(["New", "Other"], applied.Profiles.Select(profile => profile.Name).Order());
        // Once applied, the configuration is no longer stored.
        Assert.Empty(applied.ProfileConfigurations);
        var appliedLogic = new SetupLogic(applied, new SessionCollection(), settings);
        // Handling the same configuration again changes nothing and returns false, and so does an
        // empty one. Afterwards the collective is no longer listed as admin-controlled.
        Assert.False(appliedLogic.HandleProfileConfiguration(configuration, collective, false));
        Assert.False(appliedLogic.HandleProfileConfiguration(new ProfileSettingsContract(), collective, false));
        Assert.Empty(settings.ProfilesControlledByAdminCollectives);
    }
}
