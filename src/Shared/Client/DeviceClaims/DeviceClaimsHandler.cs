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

    public DeviceClaimsToken DeviceClaimsToken => throw new NotImplementedException();

    public Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction) => throw new NotImplementedException();

    public void CleanUp() => throw new NotImplementedException();
}
