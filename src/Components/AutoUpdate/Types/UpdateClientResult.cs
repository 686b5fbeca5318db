/*
 * Payload raised on each update state change: the pending update URL, an upgradability flag and
 * the new state.
 */
namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public class UpdateClientResult
{
    public string UpdateLink { get; set; }

    public bool IsUpgradableGnomeSoftware { get; set; }

    public UpdateClientState State { get; set; }
}
