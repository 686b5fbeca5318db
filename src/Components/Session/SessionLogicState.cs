using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Interfaces;
using Shared.Debug;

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
    public async Task<bool> DoTransitionAsync(SessionLogicState next)
    {
        // A logout while logging in is refused: the logged-in parts that disconnecting tears down
        // do not exist yet.
        bool allowed = (this, next) switch
        {
            (IdleState, LoggingInState) => true,
            (LoggingInState, LoggedInState) => true,
            (LoggedInState, DisconnectingState) => true,
            (DisconnectingState, LoggingInState) => true,
            _ => false
        };
        if (!allowed)
        {
            Log.Debug($"Transition from '{this}' to '{next}' refused.");
            return false;
        }

        await Logic.DiscardStateAsync(this);
        await Logic.PrepareStateAsync(next);
        return true;
    }

    public abstract Task ProcessAsync(Time currentTime);

    public override string ToString() => GetType().Name;
}
