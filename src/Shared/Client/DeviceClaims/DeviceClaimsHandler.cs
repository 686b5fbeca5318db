using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims;

/// <summary>
/// Evaluates the on-demand device claims (downloading and running the scripts they need) and
/// holds the resulting device-claims token.
/// </summary>
public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
{
    public event System.Action DeviceClaimsNeedUpdate;

    /// <summary>
    /// Null until device claims have been evaluated.
    /// </summary>
    public DeviceClaimsToken DeviceClaimsToken { get; private set; }

    /// <summary>
    /// With no on-demand claims there is nothing to evaluate. Evaluating them is not written yet.
    /// </summary>
    public Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction) =>
        onDemandClaims is not { Count: > 0 } ? Task.CompletedTask : throw new NotImplementedException();

    /// <summary>
    /// The token is replaced, not changed, as its readers run on other threads.
    /// </summary>
    public void AddReason(string claimSuffix, string reason)
    {
        DeviceClaimsToken = new DeviceClaimsToken { Reasons = new(DeviceClaimsToken?.Reasons ?? []) { [claimSuffix] = reason } };
    }

    public void CleanUp()
    {
        DeviceClaimsToken = null;
    }
}
