/*
 * The settings file is read, and logging is pointed at the data folder. Storage, setup, the status
 * provider and the session collection are then built. The status provider and the session
 * collection logic refer to each other, so the link is made by assigning a property after both
 * exist. For a web client, every save sends the stored blob to the UI. The UI server is then
 * started, and session processing runs in passes until the status provider signals shutdown.
 * Sessions are disposed before the server.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic;

/// <summary>
/// The start: `Program [settings.json]`. Reads the settings (by default settings.json beside the
/// program; a relative data folder is taken from the settings file's folder), creates and joins
/// the parts, serves the UI and runs the processing loop until the UI quits.
/// </summary>
public static class Program
{
    /// <summary>
    /// The pause between processing passes; a quit cuts it short.
    /// </summary>
    private static readonly TimeSpan _processingInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Used both for update downloads and for controller connections.
    /// </summary>
    private const int ControllerConnectionTimeoutSeconds = 10;

    public static Task<int> Main(string[] args) => RunAsync(args, new PlatformTools(), new SystemInformationProvider());

    /// <summary>
    /// Main with the stand-ins for the operating system given.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, PlatformTools platformTools, ISystemInformationProvider systemInformationProvider)
    {
        // A relative argument is resolved against the current directory; for example,
        // "conf/s.json" run from /srv gives /srv/conf/s.json.
        string settingsPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json"));
        ServiceSettings settings = File.ReadAllText(settingsPath).ToObject<ServiceSettings>();
        // An absolute DataFolder replaces the base. A relative one lands under the settings
        // folder; for example, /srv/conf/s.json with "data" gives /srv/conf/data.
        string dataFolder = Path.Combine(Path.GetDirectoryName(settingsPath)!, settings.DataFolder);
        // The folder is created before logging is pointed there; an existing folder is left as it
        // is.
        Directory.CreateDirectory(dataFolder);
        Log.LogFolder = dataFolder;
        Log.Level = settings.LogLevel;
        Log.Info($"Starting with '{settingsPath}', data in '{dataFolder}'.");

        bool web = settings.ClientType == ClientType.Web;
        // The second argument is true when the settings carry credentials.
        var settingsManager = new FileSettingsManager(dataFolder, settings.GetCredentials() != null);
        // Only the web client passes the names of the settings and setup files to the secure
        // storage.
        var secureStorage = new FileSecureStorage(dataFolder, web ? [FileSettingsManager.FileName, Setup.FileName] : []);
        // A reload of the secure storage makes the settings manager read its values again.
        secureStorage.OnReload += settingsManager.Reload;
        var appSettings = new AppSettings
        {
            AutoStart = settingsManager.AutoStart,
            AutoSaml = settingsManager.AutoSaml,
            PinCaching = settingsManager.PinCaching,
            NoIntroMessage = settingsManager.NoIntroMessage,
            ClientType = settings.ClientType,
        };
        var setup = new Setup(dataFolder);
        var sessionCollection = new SessionCollection();
        var versionUpdateLogic = new VersionUpdateLogic(dataFolder, new PackageInstaller(), ControllerConnectionTimeoutSeconds);
        var statusProvider = new StatusProvider(new SetupLogic(setup, sessionCollection, settingsManager), new LogPackageHandler(),
            settingsManager, secureStorage, systemInformationProvider, versionUpdateLogic, appSettings, sessionCollection);
        var sessionLogicFactory = new SessionLogicFactory(
            new AppConfiguration(settingsManager, secureStorage, platformTools, new FileCertificateStore(dataFolder), settings), versionUpdateLogic, statusProvider,
            new ShortcutHandler(), systemInformationProvider, setup,
            new OverrideSrcIpProvider(), ControllerConnectionTimeoutSeconds, settings.DriverHost, settings.DriverPort);
        var sessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, sessionCollection, new ClientIdleLogic(platformTools));
        // This is set after construction because the session collection logic is built from the
        // factory, which needs the status provider first.
        statusProvider.SessionCollectionLogic = sessionCollectionLogic;
        if (web)
        {
            // The web UI keeps the stored data: it gets the blob on each change.
            string sentBlob = null;
            System.Action sendBlob = () =>
            {
                string blob = secureStorage.ToBlob();
                if (Interlocked.Exchange(ref sentBlob, blob) != blob)
                {
                    statusProvider.SendStoredSettings(blob);
                }
            };
            secureStorage.OnSaved += sendBlob;
            settingsManager.OnSaved += sendBlob;
            setup.OnSaved += sendBlob;
        }

        // With RunContinuationsAsynchronously, the shutdown event's thread does not run the loop,
        // and TrySetResult tolerates a repeated shutdown.
        var quit = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        statusProvider.OnShutdown += () => quit.TrySetResult();
        // The server is disposed when the method ends, after the sessions.
        await using var server = new EmpowerServer(statusProvider, sessionCollection, web, settings.UiPort, platformTools.UserInput);
        server.Start();

        while (!quit.Task.IsCompleted)
        {
            try
            {
                // A pass that throws is logged, and the loop goes on.
                await sessionCollectionLogic.ProcessAsync(Time.GetTimeInSecondsSinceStart());
            }
            catch (Exception exception)
            {
                Log.Error($"Processing failed: {exception}");
            }

            // The loop wakes after the interval or as soon as quit completes, whichever comes
            // first.
            await Task.WhenAny(quit.Task, Task.Delay(_processingInterval));
        }

        Log.Info("Quitting.");
        await sessionCollectionLogic.DisposeAsync();
        // Any exception before the loop, such as a missing settings file, leaves the method
        // instead of reaching this return.
        return 0;
    }
}
