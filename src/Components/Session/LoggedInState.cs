using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Signed in. The status stays Connecting at most for the connecting timeout.
/// </summary>
public class LoggedInState : SessionLogicState
{
    private readonly TimeSpan _connectingStatusTimeout;

    public LoggedInState(SessionLogic logic, TimeSpan connectingStatusTimeout) : base(logic)
    {
        _connectingStatusTimeout = connectingStatusTimeout;
    }

    public override Task ProcessAsync(Time currentTime)
    {
        throw new NotImplementedException();
    }
}
