using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Tokens;
using StreamJsonRpc;
using ClientProgram = Shared.Client.Logic.Program;

namespace Program.Tests.TestSupport;

/// <summary>
/// The client service started in-process the README's way (Main with a settings file), in its
/// own folder on a free UI port, and a UI connected to it that keeps every notification.
/// </summary>
public sealed class ServiceRun : IAsyncDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private ServiceRun(string folder, Task<int> exit)
    {
        Folder = folder;
        Exit = exit;
    }

    /// <summary>
    /// Holds settings.json and the data folder "data".
    /// </summary>
    public string Folder { get; }

    public string DataFolder => Path.Combine(Folder, "data");

    public Task<int> Exit { get; }

    public int Port { get; private set; }

    /// <summary>
    /// Starts the service in folder (a new temp folder when null), reusing its data folder; the
    /// driver is looked for at driverPort (a free port when null); with serviceUser it runs as a service.
    /// </summary>
    public static async Task<ServiceRun> StartAsync(string folder = null, string clientType = "Desktop", int? driverPort = null,
        PlatformTools platformTools = null, ISystemInformationProvider systemInformationProvider = null, (string Name, string Password)? serviceUser = null)
    {
        folder ??= Directory.CreateTempSubdirectory("client-start-").FullName;
        int port = FreePort();
        string settingsPath = Path.Combine(folder, "settings.json");
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(new
        {
            uiPort = port,
            driverHost = "127.0.0.1",
            driverPort = driverPort ?? FreePort(),
            dataFolder = "data",
            logLevel = "Debug",
            clientType,
            serviceUsername = serviceUser?.Name,
            servicePassword = serviceUser?.Password,
        }));
        var run = new ServiceRun(folder, Task.Run(() => ClientProgram.RunAsync([settingsPath],
            platformTools ?? new PlatformTools(), systemInformationProvider ?? new SystemInformationProvider()))) { Port = port };
        // Waits for the UI port to open.
        await using Ui probe = await run.ConnectAsync();
        return run;
    }

    /// <summary>
    /// A folder whose data folder has these profiles (the first selected) and alice's stored
    /// credentials for each.
    /// </summary>
    public static string ProfilesFolder(params string[] urls)
    {
        string folder = Directory.CreateTempSubdirectory("client-profiles-").FullName;
        string data = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;
        var setup = new Setup(data);
        setup.Profiles.AddRange(urls.Select(Profile.FromUrl));
        setup.Save();
        new FileSettingsManager(data).Profile = setup.Profiles[0].ExtractedId;
        var storage = new FileSecureStorage(data);
        setup.Profiles.ForEach(profile => storage.StoreCredentials(profile.ExtractedId, new Credentials { Username = "alice", Password = "alice-password" }));
        return folder;
    }

    /// <summary>
    /// Connects a UI; its notifications are read with NextAsync.
    /// </summary>
    public async Task<Ui> ConnectAsync()
    {
        DateTime deadline = DateTime.UtcNow + Timeout;
        while (true)
        {
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, Port);
                return new Ui(client);
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !Exit.IsCompleted)
            {
                client.Dispose();
                await Task.Delay(50);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (!Exit.IsCompleted)
        {
            await using Ui ui = await ConnectAsync();
            try
            {
                await ui.InvokeAsync<object>("quit");
            }
            catch (ConnectionLostException)
            {
                // The service may end before its answer to quit is sent; its exit is checked below.
            }
        }

        await Exit.WaitAsync(Timeout);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public sealed class Ui : IAsyncDisposable
    {
        private readonly TcpClient _client;
        private readonly JsonRpc _rpc;
        private readonly Channel<(string Method, object Value)> _notifications = Channel.CreateUnbounded<(string, object)>();

        public Ui(TcpClient client)
        {
            _client = client;
            NetworkStream stream = client.GetStream();
            _rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
            _rpc.AddLocalRpcMethod("currentState", new Action<CurrentStateContract>(state => _notifications.Writer.TryWrite(("currentState", state))));
            _rpc.AddLocalRpcMethod("shutdown", new Action(() => _notifications.Writer.TryWrite(("shutdown", null))));
            _rpc.AddLocalRpcMethod("weblink", new Action<string>(url => _notifications.Writer.TryWrite(("weblink", url))));
            _rpc.AddLocalRpcMethod("storedSettings", new Action<string>(blob => _notifications.Writer.TryWrite(("storedSettings", blob))));
            _rpc.AddLocalRpcMethod("samlLink", new Action<string, Guid?>((url, _) => _notifications.Writer.TryWrite(("samlLink", url))));
            _rpc.StartListening();
        }

        public Task<T> InvokeAsync<T>(string method, params object[] arguments)
        {
            return _rpc.InvokeAsync<T>(method, arguments).WaitAsync(Timeout);
        }

        /// <summary>
        /// The next notification named method, skipping others.
        /// </summary>
        public async Task<T> NextAsync<T>(string method)
        {
            using var timeout = new CancellationTokenSource(Timeout);
            while (true)
            {
                (string name, object value) = await _notifications.Reader.ReadAsync(timeout.Token);
                if (name == method)
                {
                    return (T)value;
                }
            }
        }

        /// <summary>
        /// The first currentState, from now on, for which condition holds.
        /// </summary>
        public async Task<CurrentStateContract> StateAsync(Func<CurrentStateContract, bool> condition, int seconds = 30)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            while (true)
            {
                (string name, object value) = await _notifications.Reader.ReadAsync(timeout.Token);
                if (name == "currentState" && condition((CurrentStateContract)value))
                {
                    return (CurrentStateContract)value;
                }
            }
        }

        public ValueTask DisposeAsync()
        {
            _rpc.Dispose();
            _client.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
