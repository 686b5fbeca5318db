using System.Runtime.InteropServices;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.DeviceClaims;

/// <summary>
/// Evaluates the on-demand device claims and holds the resulting device-claims token; when an
/// evaluation gives other claims than the last, DeviceClaimsNeedUpdate asks for new entitlement
/// tokens. Device scripts reach it only behind a verified DNS-names token (ControllerFetcher drops
/// them otherwise); running them is not part of this client, so their claims are left out.
/// </summary>
public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
{
    public event System.Action DeviceClaimsNeedUpdate;

    /// <summary>
    /// Null until device claims have been evaluated.
    /// </summary>
    public DeviceClaimsToken DeviceClaimsToken { get; private set; }

    public Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        if (onDemandClaims == null)
        {
            return Task.CompletedTask;
        }

        var token = new DeviceClaimsToken { Reasons = DeviceClaimsToken?.Reasons ?? [] };
        foreach (var claim in onDemandClaims)
        {
            if (Evaluate(claim) is { } value)
            {
                token.Claims[claim.Name ?? claim.Command] = value;
            }
        }

        var previous = DeviceClaimsToken;
        DeviceClaimsToken = token;
        if (previous != null && previous.ToJson() != token.ToJson())
        {
            Log.Info($"Device claims changed: {token.ToJson()}");
            DeviceClaimsNeedUpdate?.Invoke();
        }

        return Task.CompletedTask;
    }

    private static string Evaluate(OnDemandClaimContract claim)
    {
        switch (claim.Command)
        {
            case "os":
                return RuntimeInformation.OSDescription;
            case "hostname":
                return Environment.MachineName;
            case "fileExists" when claim.Args.Count == 1:
                return File.Exists(claim.Args[0]) ? "true" : "false";
            default:
                Log.Warn($"On-demand claim '{claim.Name}' with command '{claim.Command}' is not supported.");
                return null;
        }
    }

    /// <summary>
    /// The token is replaced, not changed, as its readers run on other threads.
    /// </summary>
    public void AddReason(string claimSuffix, string reason)
    {
        DeviceClaimsToken = new DeviceClaimsToken
        {
            Claims = DeviceClaimsToken?.Claims ?? [],
            Reasons = new(DeviceClaimsToken?.Reasons ?? []) { [claimSuffix] = reason },
        };
    }

    public void CleanUp()
    {
        DeviceClaimsToken = null;
    }
}
