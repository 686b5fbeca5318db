using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Client updates offered by the controller: download and hand-over to the installer.
/// </summary>
public class VersionUpdateLogic : IVersionUpdateLogic
{
    public event Func<UpdateClientResult, Task> UpdateStateChangedAsync;

    public Task<bool> TriggerVersionUpdateAsync(string url, bool force)
    {
        throw new NotImplementedException();
    }

    public bool HasPendingVersionUpdate()
    {
        throw new NotImplementedException();
    }

    public Task<(bool success, ErrorMessage message)> StartUpdatingAsync()
    {
        throw new NotImplementedException();
    }
}
