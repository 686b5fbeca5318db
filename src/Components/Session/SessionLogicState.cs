using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Interfaces;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// A state of a session: idle, logging in, logged in or disconnecting.
/// </summary>
public abstract class SessionLogicState : IInternalState
{
    protected SessionLogicState(SessionLogic logic)
    {
        Logic = logic;
    }

    protected SessionLogic Logic { get; }

    public ConnectionStatus ConnectionStatus { get; set; }

    /// <summary>
    /// Leaves this state for the next one. Returns false when the transition is refused.
    /// </summary>
    public Task<bool> DoTransitionAsync(SessionLogicState next)
    {
        throw new NotImplementedException();
    }

    public abstract Task ProcessAsync(Time currentTime);
}
