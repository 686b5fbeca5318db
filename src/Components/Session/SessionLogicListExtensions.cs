namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Picks the session to use within a profile group.
/// </summary>
public static class SessionLogicListExtensions
{
    /// <summary>
    /// Picks a session whose controller is reachable. Throws OperationCanceledException when the
    /// selection is aborted.
    /// </summary>
    public static Task<ISessionLogic> SelectSessionLogicAsync(this List<ISessionLogic> sessionLogics, DateTimeOffset now, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (sessionLogics.Count == 1)
        {
            // A profile of its own has nothing to choose from.
            return Task.FromResult(sessionLogics[0]);
        }

        throw new NotImplementedException();
    }

    /// <summary>
    /// A random pick weighted by each profile's grouping weight. With no weight above 0 the first
    /// session is picked.
    /// </summary>
    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> sessionLogics, Random random)
    {
        long pick = random.NextInt64(sessionLogics.Sum(s => (long)(s.Profile.Grouping?.Weight ?? 0)));
        foreach (ISessionLogic sessionLogic in sessionLogics)
        {
            pick -= sessionLogic.Profile.Grouping?.Weight ?? 0;
            if (pick < 0)
            {
                return sessionLogic;
            }
        }

        return sessionLogics[0];
    }
}
