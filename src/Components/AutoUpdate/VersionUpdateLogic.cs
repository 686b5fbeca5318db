/*
 * Decides whether an offered URL is a newer client version and remembers it as pending, together
 * with the CA certificate to use for its download. StartUpdatingAsync then fetches the file,
 * passes it to the installer and raises Downloading, then Ready or Error. The fields _url and
 * _caCertificate are shared by both steps, so a trigger must come before a start. Every state
 * change goes through RaiseAsync, which builds its payload from the current _url.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Version;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Client updates offered by the controller: download and hand-over to the installer. An update
/// is pending when the file name of its URL holds a newer version than the running one; the
/// download trusts the CA of the controller that offered it (SessionVersionUpdateLogic tells it)
/// and lands in the data folder's "updates". A forced update starts at once.
/// </summary>
public class VersionUpdateLogic(string dataFolder, PackageInstaller installer, int timeoutSeconds) : IVersionUpdateLogic
{
    /// <summary>
    /// The path is combined once at construction, but the directory is created only when a download
    /// starts.
    /// </summary>
    private readonly string _folder = Path.Combine(dataFolder, "updates");
    /// <summary>
    /// A non-null value means an update is pending. Nothing in this class clears it, so it stays
    /// pending after a successful or failed download, and StartUpdatingAsync can be called again.
    /// </summary>
    private string _url;
    /// <summary>
    /// Set together with _url on every new offer, so a newer offer replaces both.
    /// </summary>
    private string _caCertificate;

    public event Func<UpdateClientResult, Task> UpdateStateChangedAsync;

    /// <summary>
    /// This overload stores a null CA, so a download of a URL recorded through it throws
    /// IOException inside the try block and ends in the Error state.
    /// </summary>
    public Task<bool> TriggerVersionUpdateAsync(string url, bool force) => TriggerVersionUpdateAsync(url, force, null);

    public async Task<bool> TriggerVersionUpdateAsync(string url, bool force, string caCertificate)
    {
        // The version comes from the last segment of the URL path, with no query. For example, an
        // AbsolutePath of "/u/x.pkg" gives "x.pkg". A relative URL, or a name with no version,
        // gives null and returns false.
        ApplicationVersion version = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ? ApplicationVersion.Find(Path.GetFileName(uri.AbsolutePath)) : null;
        if (version == null)
        {
            Log.Warn($"The client update URL '{url}' names no version.");
            return false;
        }

        ApplicationVersion current = ApplicationVersion.Current();
        // An equal or older version counts as handled (true) and leaves any earlier pending update
        // in place.
        if (version.CompareTo(current) <= 0)
        {
            Log.Debug($"Client update {version} is not newer than the running {current}.");
            return true;
        }

        // The whole string is compared, so a repeated offer raises no event and does not start a
        // download again, even when it is forced. A different URL with the same version replaces
        // the pending one.
        if (url == _url)
        {
            return true;
        }

        Log.Info($"Client update {version} is offered; running {current}.");
        _url = url;
        _caCertificate = caCertificate;
        // Idle is raised before a forced start, so listeners see the new link before Downloading.
        await RaiseAsync(UpdateClientState.Idle).ConfigureAwait(false);
        // A forced update returns the download's result. A non-forced one returns true once the
        // URL is recorded.
        return !force || (await StartUpdatingAsync().ConfigureAwait(false)).success;
    }

    public bool HasPendingVersionUpdate() => _url != null;

    public async Task<(bool success, ErrorMessage message)> StartUpdatingAsync()
    {
        // The field is copied once, so the path, the download and the log messages all use one URL
        // even if a trigger replaces _url meanwhile.
        string url = _url;
        if (url == null)
        {
            return (false, new ErrorMessage(DisplayMessages.ClientUpdateFailed));
        }

        await RaiseAsync(UpdateClientState.Downloading).ConfigureAwait(false);
        var uri = new Uri(url);
        // The target file keeps the URL's file name inside the "updates" folder.
        string path = Path.Combine(_folder, Path.GetFileName(uri.AbsolutePath));
        try
        {
            Directory.CreateDirectory(_folder);
            // Uses the same RestFetcher constructor as ControllerCoreApi, here with no source-IP
            // override and version 1.
            using var fetcher = new RestFetcher(uri, _caCertificate ?? throw new IOException("The CA of the controller that offered it is unknown."),
                timeoutSeconds, () => null, 1);
            await fetcher.DownloadAsync(uri.PathAndQuery, path).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or HttpException or UnauthorizedAccessException)
        {
            // Only these three exception types are turned into the Error state and a message.
            // Others propagate without an Error event.
            Log.Error($"Downloading the client update from '{url}' failed: {e.Message}");
            await RaiseAsync(UpdateClientState.Error).ConfigureAwait(false);
            return (false, new ErrorMessage($"{DisplayMessages.ClientUpdateFailed} ({e.Message})"));
        }

        Log.Info($"Client update downloaded to '{path}'.");
        // The installer runs only after the download returns. Ready is raised only after Install
        // returns.
        installer.Install(path);
        await RaiseAsync(UpdateClientState.Ready).ConfigureAwait(false);
        return (true, null);
    }

    /// <summary>
    /// UpdateLink is read when the event is raised, so it holds the _url of that moment.
    /// </summary>
    private Task RaiseAsync(UpdateClientState state) =>
        AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult { UpdateLink = _url, State = state });
}
