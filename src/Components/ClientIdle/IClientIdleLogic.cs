using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Measures how long the user has been idle and lets each session sign out after its timeout.
/// </summary>
public interface IClientIdleLogic
{
    Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics);
}
