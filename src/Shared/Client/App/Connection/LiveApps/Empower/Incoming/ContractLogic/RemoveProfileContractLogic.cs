/*
 * Looks up the profile named in the contract and removes it through the setup logic, answering the
 * UI with null.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RemoveProfileContractLogic : ContractLogicBase<SetProfileContract>
{
    public RemoveProfileContractLogic(SetProfileContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // An unknown profile is ignored, and the request still returns null.
        if (statusProvider.SetupLogic.GetProfile(Contract.Profile) is { } profile)
        {
            await statusProvider.SetupLogic.RemoveProfileAsync(profile);
        }

        return null;
    }
}
