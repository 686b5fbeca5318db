/*
 * A session state that reports Disconnecting and hands each ProcessAsync call to the session
 * logic's disconnecting step, ignoring the time.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

public class DisconnectingState : SessionLogicState
{
    public DisconnectingState(SessionLogic logic) : base(logic)
    {
        ConnectionStatus = ConnectionStatus.Disconnecting;
    }

    public override Task ProcessAsync(Time currentTime)
    {
        return Logic.ProcessDisconnectingAsync();
    }
}
