/*
 * Hands the user's idle time to every session, so each one applies its own idle timeout at the
 * given time.
 */
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

public class ClientIdleLogic(IPlatformTools platformTools) : IClientIdleLogic
{
    public async Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        int userSecondsIdle = platformTools.UserSecondsIdle;
        // Idle time is read once, so every session judges the same value. ToList copies the list,
        // so it can change during the awaits.
        foreach (ISessionLogic sessionLogic in sessionLogics.ToList())
        {
            await sessionLogic.EvaluateIdleTimeoutAsync(userSecondsIdle, currentTime).ConfigureAwait(false);
        }
    }
}
