/*
 * Checks the client self-update. The first test names a package in the controller config, signs in
 * with local credentials, accepts the offer, and waits for the download flags to settle with the
 * package present or absent. The second test gives VersionUpdateLogic URLs whose file names do or
 * don't carry a version, and checks which are accepted and which become pending against a running
 * version of 1.
 */
using Program.Tests.TestSupport;
using Shared.Client.App;
using Shared.Client.Logic.Components.AutoUpdate;
using Xunit;

namespace Program.Tests;

public class ClientUpdateTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OfferedUpdateShowsAfterSignInAndDownloadsOrShowsTheError(bool packageExists)
    {
        string configPath = ControllerConfigs.With("clientUpdatePackage", "client-99.0.zip");
        // The package is written next to the config only in the success case; without it the
        // download ends in 404.
        if (packageExists)
        {
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(configPath)!, "client-99.0.zip"), "package");
        }

        await using var signIn = await ControllerSignIn.StartAsync("local", configPath);
        await signIn.LoginActionAsync(action => true);
        await signIn.Ui.InvokeAsync<object>("loginCredentials", "alice", "alice-password", false, false);
        // The offer's link appears in the settings only after sign-in.
        UpdateClientData offered = (await signIn.Ui.StateAsync(state => state.Settings.UpdateClientData.UpdateLink != null)).Settings.UpdateClientData;
        Assert.EndsWith("/client-update/client-99.0.zip", offered.UpdateLink);

        await signIn.Ui.InvokeAsync<object>("respondClientUpdate");

        // IsDownloading is awaited as true first, so the later false means the download has ended
        // rather than not yet started.
        await signIn.Ui.StateAsync(state => state.Settings.UpdateClientData.IsDownloading);
        UpdateClientData done = (await signIn.Ui.StateAsync(state => state.Settings.UpdateClientData.IsClientUpdating == packageExists &&
            !state.Settings.UpdateClientData.IsDownloading)).Settings.UpdateClientData;
        // A successful download is stored under "updates" in the run's data folder.
        Assert.Equal(packageExists, File.Exists(Path.Combine(signIn.Run.DataFolder, "updates", "client-99.0.zip")));
        Assert.Equal(packageExists ? null : "Downloading the client update failed. (404 Not Found)", done.ErrorMessage);
    }

    [Theory]
    [InlineData("https://127.0.0.1:1/client-update/client-1.0.1.zip", true, true)]
    [InlineData("https://127.0.0.1:1/client-update/client-1.0.zip", true, false)]
    [InlineData("https://127.0.0.1:1/client-update/client.zip", false, false)]
    public async Task OnlyANewerVersionThanTheRunningOneIsPending(string url, bool accepted, bool pending)
    {
        // With a running version of 1, "client-1.0.1.zip" is accepted and pending.
        // "client-1.0.zip" is accepted but not pending. "client.zip" has no version and is
        // refused.
        var logic = new VersionUpdateLogic(Path.GetTempPath(), new PackageInstaller(), 1);

        Assert.Equal(accepted, await logic.TriggerVersionUpdateAsync(url, false));
        Assert.Equal(pending, logic.HasPendingVersionUpdate());
    }
}
