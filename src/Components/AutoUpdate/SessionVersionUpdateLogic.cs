using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// The version update logic as one session sees it: the updates its controller offers are
/// downloaded trusting that controller's CA.
/// </summary>
public class SessionVersionUpdateLogic(VersionUpdateLogic versionUpdateLogic, ICertificateProvider certificateProvider) : IVersionUpdateLogic
{
    public event Func<UpdateClientResult, Task> UpdateStateChangedAsync
    {
        add => versionUpdateLogic.UpdateStateChangedAsync += value;
        remove => versionUpdateLogic.UpdateStateChangedAsync -= value;
    }

    public Task<bool> TriggerVersionUpdateAsync(string url, bool force) =>
        versionUpdateLogic.TriggerVersionUpdateAsync(url, force, certificateProvider.CaCertificate);

    public bool HasPendingVersionUpdate() => versionUpdateLogic.HasPendingVersionUpdate();

    public Task<(bool success, ErrorMessage message)> StartUpdatingAsync() => versionUpdateLogic.StartUpdatingAsync();
}
