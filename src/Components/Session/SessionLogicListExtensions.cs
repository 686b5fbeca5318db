namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Picks the session to use within a profile group. The group's priority puts the fallback
/// profile (weight 0) last and otherwise keeps the order of the list, as
/// SessionCollection.GetFirstPrioritizedProfile does.
/// </summary>
public static class SessionLogicListExtensions
{
    /// <summary>
    /// A session found unavailable this recently is tried only after the others.
    /// </summary>
    private static readonly TimeSpan _unavailableRetryDelay = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The first session by priority whose controller is reachable, or the one whose try found the
    /// local network at fault; sessions found unavailable within the last minute are tried last.
    /// With none, the first by priority. Throws OperationCanceledException
    /// when the selection is aborted, also while a controller is being tried.
    /// </summary>
    public static async Task<ISessionLogic> SelectSessionLogicAsync(this List<ISessionLogic> sessionLogics, DateTimeOffset now, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (sessionLogics.Count == 1)
        {
            // A profile of its own has nothing to choose from.
            return sessionLogics[0];
        }

        List<ISessionLogic> byPriority = sessionLogics.ByPriority().ToList();
        foreach (ISessionLogic sessionLogic in byPriority.OrderBy(s => now - s.UnavailableAt < _unavailableRetryDelay))
        {
            if (await sessionLogic.IsControllerReachable(cancellationToken).WaitAsync(cancellationToken) != false)
            {
                return sessionLogic;
            }
        }

        return byPriority[0];
    }

    /// <summary>
    /// A random pick weighted by each profile's grouping weight. With no weight above 0 the first
    /// session by priority is picked.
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

        return sessionLogics.ByPriority().First();
    }

    public static IEnumerable<ISessionLogic> ByPriority(this IEnumerable<ISessionLogic> sessionLogics) =>
        sessionLogics.OrderBy(s => s.Profile.Grouping?.Weight == 0);
}
