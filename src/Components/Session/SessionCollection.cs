using System.Collections.Concurrent;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The sessions, one per profile, the current one, and the queues of sessions to add, remove and
/// select.
/// </summary>
public class SessionCollection
{
    private ISessionLogic? _currentSessionLogic;
    private readonly ConcurrentQueue<ISessionLogic> _sessionRemovals = new();
    private readonly ConcurrentQueue<Profile> _sessionAdditions = new();
    private readonly ConcurrentQueue<Profile> _sessionSelections = new();

    /// <summary>
    /// Raised with the incoming session before it becomes current.
    /// </summary>
    public event Action<ISessionLogic?>? OnSessionChanging;

    public event Action? OnStartProfileSwitch;

    public List<ISessionLogic> SessionLogics { get; } = [];

    public ISessionLogic? CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
        }
    }

    public IEnumerable<Profile> Profiles => SessionLogics.Select(sessionLogic => sessionLogic.Profile);

    public Profile? SelectedProfile => CurrentSessionLogic?.Profile;

    public bool HasQueuedSessionSelections()
    {
        return !_sessionSelections.IsEmpty;
    }

    /// <summary>
    /// The sessions of the profile's whole group.
    /// </summary>
    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics)
    {
        throw new NotImplementedException();
    }

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic)
    {
        throw new NotImplementedException();
    }

    public bool TryDequeueSessionRemoval(out ISessionLogic sessionLogic)
    {
        return _sessionRemovals.TryDequeue(out sessionLogic);
    }

    public bool TryDequeueSessionAddition(out Profile profile)
    {
        return _sessionAdditions.TryDequeue(out profile);
    }

    public bool TryDequeueSessionSelection(out Profile profile)
    {
        return _sessionSelections.TryDequeue(out profile);
    }

    /// <summary>
    /// The highest prioritized profile, within the group of the given profile when one is given.
    /// Null when there is none.
    /// </summary>
    public Profile? GetFirstPrioritizedProfile(Profile? groupOf = null)
    {
        if (!Profiles.Any())
        {
            return null;
        }

        throw new NotImplementedException();
    }

    public void QueueSessionSelection(Profile profile)
    {
        _sessionSelections.Enqueue(profile);
    }

    public async Task ClearSessionsAsync()
    {
        CurrentSessionLogic = null;
        foreach (ISessionLogic sessionLogic in SessionLogics)
        {
            await sessionLogic.DisposeAsync().ConfigureAwait(false);
        }

        SessionLogics.Clear();
    }
}
