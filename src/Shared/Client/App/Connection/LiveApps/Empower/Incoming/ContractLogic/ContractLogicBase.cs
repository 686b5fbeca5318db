using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// One UI request: the contract built from the RPC arguments, run against the status provider.
/// The result becomes the RPC answer.
/// </summary>
public abstract class ContractLogicBase<TContract>
{
    protected ContractLogicBase(TContract contract)
    {
        Contract = contract;
    }

    public TContract Contract { get; }

    public abstract Task<object> ExecuteAsync(StatusProvider statusProvider);
}
