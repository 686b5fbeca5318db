/*
 * These tests start the service through ServiceRun and check its behaviour from the UI side:
 * currentState is sent to every connected UI, quit shuts the service down, settings persist across
 * a restart, logs are saved as a zip, and a web client may only make some calls. The last test
 * works with FileSecureStorage directly and checks what survives on disk, how the next-CA
 * migration renames cookies, and how a blob load replaces the stored content.
 */
using System.IO.Compression;
using Program.Tests.TestSupport;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using StreamJsonRpc;
using Xunit;

namespace Program.Tests;

public class StartTests
{
    [Fact]
    public async Task ReadySendsCurrentStateToEveryUiAndQuitEndsTheService()
    {
        // The run is not in a using block because quit ends the service; the test waits for its
        // exit code instead.
        ServiceRun run = await ServiceRun.StartAsync();
        await using ServiceRun.Ui first = await run.ConnectAsync();
        await using ServiceRun.Ui second = await run.ConnectAsync();

        // The second UI's ready also tells that its connection is served, whichever comes first.
        await first.InvokeAsync<object>("ready");
        await second.InvokeAsync<object>("ready");

        // Each UI receives its own currentState after the ready calls.
        foreach (ServiceRun.Ui ui in new[] { first, second })
        {
            CurrentStateContract state = await ui.NextAsync<CurrentStateContract>("currentState");
            Assert.Equal(ConnectionStatus.Idle, state.ConnectionStatus);
            Assert.Empty(state.Profiles);
            Assert.Empty(state.PendingActions);
        }

        // A quit from one UI must send shutdown to both, and the process must exit with code 0
        // within the timeout.
        await first.InvokeAsync<object>("quit");
        await first.NextAsync<object>("shutdown");
        await second.NextAsync<object>("shutdown");
        Assert.Equal(0, await run.Exit.WaitAsync(ServiceRun.Timeout));
    }

    [Fact]
    public async Task SettingsShowInTheNextCurrentStateAndOutlastARestart()
    {
        string folder;
        await using (ServiceRun run = await ServiceRun.StartAsync())
        {
            folder = run.Folder;
            await using ServiceRun.Ui ui = await run.ConnectAsync();
            await ui.InvokeAsync<object>("setPinCaching", true);
            await ui.InvokeAsync<object>("setAutoStart", true);
            await ui.InvokeAsync<object>("setPinCaching", false);

            CurrentStateContract state = null;
            // Each of the three setting calls produces one currentState, so the third one read
            // carries all three changes.
            for (int i = 0; i < 3; i++)
            {
                state = await ui.NextAsync<CurrentStateContract>("currentState");
            }
            Assert.True(state.Settings.AutoStart);
            Assert.False(state.Settings.PinCaching);
        }

        // The restart uses the same folder, so the settings are read back from disk.
        await using (ServiceRun restarted = await ServiceRun.StartAsync(folder))
        {
            await using ServiceRun.Ui ui = await restarted.ConnectAsync();
            await ui.InvokeAsync<object>("ready");

            CurrentStateContract state = await ui.NextAsync<CurrentStateContract>("currentState");
            Assert.True(state.Settings.AutoStart);
            Assert.False(state.Settings.PinCaching);
        }
    }

    [Fact]
    public async Task SaveLogsAnswersTheZipOfTheLogFile()
    {
        await using ServiceRun run = await ServiceRun.StartAsync();
        await using ServiceRun.Ui ui = await run.ConnectAsync();

        // saveLogs answers with the path of a zip file, which the test deletes afterwards.
        string package = await ui.InvokeAsync<string>("saveLogs");

        using (ZipArchive zip = ZipFile.OpenRead(package))
        {
            Assert.Contains(zip.Entries, entry => entry.Name == "client.log" && entry.Length > 0);
        }
        File.Delete(package);
    }

    [Fact]
    public async Task WebClientIsRefusedGuardedCallsOnly()
    {
        // A web UI may not quit the service: it ends with the test process.
        ServiceRun run = await ServiceRun.StartAsync(clientType: "Web");
        await using ServiceRun.Ui ui = await run.ConnectAsync();

        // A web client is refused setAutoStart with error code -10, while setAutoSaml still goes
        // through.
        var refused = await Assert.ThrowsAsync<RemoteInvocationException>(() => ui.InvokeAsync<object>("setAutoStart", true));
        Assert.Equal(-10, refused.ErrorCode);
        await ui.InvokeAsync<object>("setAutoSaml", true);

        Assert.True((await ui.NextAsync<CurrentStateContract>("currentState")).Settings.AutoSaml);
        // Reading the settings file directly shows that the refused AutoStart change was never
        // written.
        Assert.False(new FileSettingsManager(run.DataFolder).AutoStart);
    }

    [Fact]
    public void SecureStorageOutlastsARestartAndMovesCookiesToTheNextCa()
    {
        string folder = Directory.CreateTempSubdirectory("client-storage-").FullName;
        // The storage lives in a fresh temporary folder, which is deleted at the end of the test.
        var storage = new FileSecureStorage(folder);
        storage.StoreNextCaCertificate("controller", "next-ca");
        storage.StoreOnBoardingCookie("current-alice", "cookie-alice");
        storage.StoreOnBoardingCookie("other-bob", "cookie-bob");
        storage.StoreClientCertificate("alice", "certificate");

        // Migration moves cookies keyed with the current- prefix to the next- prefix, leaves other
        // prefixes alone and clears the stored next CA.
        storage.MigrateNextCaCertificate("controller", "current-", "next-");

        // A new instance on the same folder reads only what was written to disk.
        var restarted = new FileSecureStorage(folder);
        Assert.Equal("cookie-alice", restarted.FetchOnBoardingCookie("next-alice"));
        Assert.Null(restarted.FetchOnBoardingCookie("current-alice"));
        Assert.Equal("cookie-bob", restarted.FetchOnBoardingCookie("other-bob"));
        Assert.Null(restarted.FetchNextCaCertificate("controller"));
        Assert.Equal("certificate", restarted.FetchClientCertificate("alice"));

        bool reloaded = false;
        restarted.OnReload += () => reloaded = true;
        // SaveFromBlob replaces all stored content and raises OnReload, so alice's certificate is
        // gone and only carol's remains.
        restarted.SaveFromBlob("""{"clientCertificate/carol":"other"}""");
        Assert.True(reloaded);
        Assert.Null(new FileSecureStorage(folder).FetchClientCertificate("alice"));
        Assert.Equal("other", new FileSecureStorage(folder).FetchClientCertificate("carol"));
        Directory.Delete(folder, true);
    }
}
