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

    /// <summary>
    /// The user's sign-out forgets the stored credentials and the VPN certificate; the program's
    /// own logouts (driver failure, controller, idle with remember-me) keep them.
    /// </summary>
    public void Logout()
    {
        _statusProvider.Logout(true);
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
