using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaFido2PinContractLogic : ContractLogicBase<RespondMfaContract>
{
    public RespondMfaFido2PinContractLogic(RespondMfaContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        throw new NotImplementedException();
    }
}
