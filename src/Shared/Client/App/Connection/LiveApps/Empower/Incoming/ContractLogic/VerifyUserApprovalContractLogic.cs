using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers whether the user may approve profile changes: true unless the current collective's
/// profiles are controlled by an administrator.
/// </summary>
public class VerifyUserApprovalContractLogic : ContractLogicBase<VerifyUserApprovalContract>
{
    public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        bool controlledByAdmin = statusProvider.CurrentCollective != null &&
                                 statusProvider.ProfilesControlledByAdminCollectives.Contains(statusProvider.CurrentCollective);
        return Task.FromResult<object>(!controlledByAdmin);
    }
}
