using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface IDeviceClaimsHandler
{
    DeviceClaimsToken DeviceClaimsToken { get; }

    /// <summary>
    /// The lists are null when no authentication has happened yet.
    /// </summary>
    Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);

    void CleanUp();
}
