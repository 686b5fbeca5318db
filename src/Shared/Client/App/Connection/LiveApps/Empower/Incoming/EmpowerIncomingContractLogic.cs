using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// Runs the UI's requests against the status provider; the contract logics reach it only through
/// this class.
/// </summary>
public class EmpowerIncomingContractLogic
{
    private readonly StatusProvider _statusProvider;

    public EmpowerIncomingContractLogic(StatusProvider statusProvider)
    {
        _statusProvider = statusProvider;
    }

    public Task<object> ContractResponseAsync<TContract>(ContractLogicBase<TContract> logic)
    {
        return logic.ExecuteAsync(_statusProvider);
    }

    public void Logout()
    {
        throw new NotImplementedException();
    }

    public Task SuspendAsync()
    {
        return _statusProvider.SuspendAsync();
    }

    public void Resume()
    {
        _statusProvider.Resume();
    }

    public void Shutdown()
    {
        _statusProvider.Shutdown();
    }
}
