using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// The user's idle time is not measured yet, so no session is signed out for being idle.
/// </summary>
public class ClientIdleLogic : IClientIdleLogic
{
    public Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        return Task.CompletedTask;
    }
}
