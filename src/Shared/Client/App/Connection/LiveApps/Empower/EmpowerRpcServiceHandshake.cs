using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// The RPC target base for one UI connection.
/// </summary>
public abstract class EmpowerRpcServiceHandshake
{
    protected EmpowerRpcServiceHandshake(StatusProvider statusProvider)
    {
        StatusProvider = statusProvider;
    }

    protected StatusProvider StatusProvider { get; }
}
