/*
 * Answers a pending EnterPasswordCertificateAction through the UserActionContractLogic base
 * without filling any field.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondEnterPasswordCertificateContractLogic : UserActionContractLogic<RespondGenericContract, EnterPasswordCertificateAction>
{
    public RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) : base(contract)
    {
    }
}
