using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller;

public partial class ControllerLogic
{
    /// <summary>
    /// Uploads a log package a gateway asked for in the background; a failure is only logged.
    /// </summary>
    private void HandleSendLogs(string id, string hostname, string archivePath)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _controllerApi.UploadLogsAsync(id, hostname, archivePath).ConfigureAwait(false);
                Log.Info($"Log package for '{id}' uploaded to '{_controllerUrl}'.");
            }
            catch (Exception exception)
            {
                Log.Error($"Uploading the log package for '{id}' to '{_controllerUrl}' failed: {exception.Message}");
            }
        });
    }
}
