/*
 * Confirms the message of the day named by the contract's Id through the action center and answers
 * the UI with null.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMotdContractLogic : ContractLogicBase<MessageOfTheDayContract>
{
    public RespondMotdContractLogic(MessageOfTheDayContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // The confirmation is always true. With no action center, the request completes without
        // effect.
        await (statusProvider.ActionCenter?.ConfirmMessageOfTheDayAsync(Contract.Id, true) ?? Task.CompletedTask).ConfigureAwait(false);
        return null;
    }
}
