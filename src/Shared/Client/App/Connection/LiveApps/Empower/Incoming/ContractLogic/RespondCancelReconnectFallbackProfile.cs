/*
 * Declines the reconnect offer identified by the contract's Id through the setup logic and answers
 * the UI with null.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondCancelReconnectFallbackProfile : ContractLogicBase<RespondGenericContract>
{
    public RespondCancelReconnectFallbackProfile(RespondGenericContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // Passing false answers the offer in the negative. The await completes only once the setup
        // logic has handled the answer.
        await statusProvider.SetupLogic.AnswerReconnectOfferAsync(Contract.Id, false).ConfigureAwait(false);
        return null;
    }
}
