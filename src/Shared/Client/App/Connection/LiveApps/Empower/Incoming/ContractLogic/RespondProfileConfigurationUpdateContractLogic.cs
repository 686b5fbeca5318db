using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondProfileConfigurationUpdateContractLogic : ContractLogicBase<RespondGenericContract>
{
    public RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Accepting the prompt applies the configuration kept on disk (UserActionLifeCycleLogic).
    /// </summary>
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetUserActionFromId(Contract.Id) is not ProfileConfigurationUpdateAction action)
        {
            Log.Warn($"No profile configuration update '{Contract.Id}' is pending.");
            return null;
        }

        await action.SubmitAsync().ConfigureAwait(false);
        return null;
    }
}
