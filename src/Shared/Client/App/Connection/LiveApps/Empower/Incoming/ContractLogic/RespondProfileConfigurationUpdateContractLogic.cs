using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Accepting the prompt applies the configuration kept on disk (UserActionLifeCycleLogic).
/// </summary>
public class RespondProfileConfigurationUpdateContractLogic : UserActionContractLogic<RespondGenericContract, ProfileConfigurationUpdateAction>
{
    public RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : base(contract)
    {
    }
}
