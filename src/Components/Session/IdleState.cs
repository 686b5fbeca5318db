using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The state a session starts in.
/// </summary>
public class IdleState : SessionLogicState
{
    public IdleState(SessionLogic logic) : base(logic)
    {
    }

    public override Task ProcessAsync(Time currentTime)
    {
        return Task.CompletedTask;
    }
}
