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
        throw new NotImplementedException();
    }

    /// <summary>
    /// A random pick weighted by each profile's grouping weight.
    /// </summary>
    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> sessionLogics, Random random)
    {
        throw new NotImplementedException();
    }
}
