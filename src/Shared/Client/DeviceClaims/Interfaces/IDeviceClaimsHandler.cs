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

    /// <summary>
    /// The reason the user gave for a gateway's reason remedy, carried from then on.
    /// </summary>
    void AddReason(string claimSuffix, string reason);

    void CleanUp();
}
