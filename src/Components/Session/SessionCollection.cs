using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The sessions, one per profile, the current one, and the queues of sessions to add, remove and
/// select.
/// </summary>
public class SessionCollection
{
    private ISessionLogic? _currentSessionLogic;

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

    public IEnumerable<Profile> Profiles => throw new NotImplementedException();

    public Profile? SelectedProfile => throw new NotImplementedException();

    public bool HasQueuedSessionSelections()
    {
        throw new NotImplementedException();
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
        throw new NotImplementedException();
    }

    public bool TryDequeueSessionAddition(out Profile profile)
    {
        throw new NotImplementedException();
    }

    public bool TryDequeueSessionSelection(out Profile profile)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The highest prioritized profile, within the group of the given profile when one is given.
    /// Null when there is none.
    /// </summary>
    public Profile? GetFirstPrioritizedProfile(Profile? groupOf = null)
    {
        throw new NotImplementedException();
    }

    public void QueueSessionSelection(Profile profile)
    {
        throw new NotImplementedException();
    }

    public Task ClearSessionsAsync()
    {
        throw new NotImplementedException();
    }
}
