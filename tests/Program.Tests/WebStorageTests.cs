/*
 * Checks that a web client's settings and profiles survive through the stored blob the web UI
 * receives. It also checks that reloading profiles for the web brings the in-memory sessions in
 * line with what is saved on disk. The first test takes the blob from one service run and hands it
 * to a fresh run through ready. The second edits the saved setup directly and then reloads.
 */
using Program.Tests.TestSupport;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Debug;
using Xunit;

namespace Program.Tests;

public class WebStorageTests
{
    private const string Url = "https://127.0.0.1:1/?ca=0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef&idp=local&name=";

    [Fact]
    public async Task WebUiGetsTheStoredDataAndReadyRestoresItOnAFreshDataFolder()
    {
        // The id derived from the URL is used below to wait until the restored profile is
        // selected.
        string id = Profile.FromUrl(Url + "Office").ExtractedId;
        // A web UI may not quit the service: both runs end with the test process.
        ServiceRun run = await ServiceRun.StartAsync(ServiceRun.ProfilesFolder(Url + "Office"), "Web");
        await using ServiceRun.Ui ui = await run.ConnectAsync();
        await ui.InvokeAsync<object>("setAutoSaml", true);
        string blob;
        // Takes storedSettings messages until one contains autoSaml, so the blob already holds the
        // setting just changed.
        while (!(blob = await ui.NextAsync<string>("storedSettings")).Contains("autoSaml"))
        {
        }

        ServiceRun fresh = await ServiceRun.StartAsync(clientType: "Web");
        await using ServiceRun.Ui freshUi = await fresh.ConnectAsync();
        await freshUi.InvokeAsync<object>("ready", false, blob);

        CurrentStateContract state = await freshUi.StateAsync(s => s.SelectedProfile == id);
        Assert.Equal([id], state.Profiles.Select(p => p.Id));
        Assert.True(state.Settings.AutoSaml);
        // The restored credentials must be readable from the fresh data folder, while the password
        // must never appear in its log file.
        Assert.Equal("alice", new FileSecureStorage(fresh.DataFolder).FetchCredentials(id).Username);
        Assert.DoesNotContain("alice-password", File.ReadAllText(Path.Combine(fresh.DataFolder, Log.LogFileName)));
        await freshUi.InvokeAsync<object>("reloadWebProfiles");
    }

    [Fact]
    public async Task ReloadRemovesTheProfilesNoLongerStoredAndAddsTheNewOnes()
    {
        string folder = Directory.CreateTempSubdirectory("client-web-").FullName;
        var sessionCollection = new SessionCollection();
        var setupLogic = new SetupLogic(new Setup(folder), sessionCollection, new FileSettingsManager(folder));
        await setupLogic.AddProfileAsync(Profile.FromUrl(Url + "A"));
        await setupLogic.AddProfileAsync(Profile.FromUrl(Url + "B"));
        var stored = new Setup(folder);
        // Dropping the first saved profile and adding C makes the disk differ from the session
        // collection, which still holds A and B.
        stored.Profiles.RemoveAt(0);
        stored.Profiles.Add(Profile.FromUrl(Url + "C"));
        stored.Save();

        await setupLogic.ReloadProfilesForWebAsync();

        Assert.Equal(["B", "C"], sessionCollection.Profiles.Select(p => p.Name));
        Assert.Equal(["B", "C"], new Setup(folder).Profiles.Select(p => p.Name));
        Directory.Delete(folder, true);
    }
}
