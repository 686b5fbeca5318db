using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The sessions, one per profile, the current one, and the queues of sessions to add, remove and
/// select. The setup logic fills the queues from the UI's calls; SessionCollectionLogic empties
/// them in its processing loop.
/// </summary>
public class SessionCollection
{
    private readonly object _lock = new();
    private readonly List<Profile> _profiles = [];
    private readonly Queue<Profile> _additions = new();
    private readonly Queue<Profile> _removals = new();
    private readonly Queue<Profile> _selections = new();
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

    public IEnumerable<Profile> Profiles
    {
        get
        {
            lock (_lock)
            {
                return _profiles.ToList();
            }
        }
    }

    public Profile? SelectedProfile => CurrentSessionLogic?.Profile;

    /// <summary>
    /// Adds the profile and queues the creation of its session.
    /// </summary>
    public void AddProfile(Profile profile)
    {
        lock (_lock)
        {
            _profiles.Add(profile);
            _additions.Enqueue(profile);
        }
    }

    /// <summary>
    /// Removes the profile, drops what is queued for it and queues the removal of its session.
    /// </summary>
    public void RemoveProfile(Profile profile)
    {
        lock (_lock)
        {
            _profiles.Remove(profile);
            Drop(_additions, profile);
            Drop(_selections, profile);
            _removals.Enqueue(profile);
        }
    }

    /// <summary>
    /// A switch asked for by the user: tells the UI that a switch starts, then queues it.
    /// </summary>
    public void EnqueueSessionSelection(Profile profile)
    {
        OnStartProfileSwitch?.Invoke();
        QueueSessionSelection(profile);
    }

    /// <summary>
    /// Null (no profile to select) queues nothing.
    /// </summary>
    public void QueueSessionSelection(Profile? profile)
    {
        if (profile == null)
        {
            return;
        }

        lock (_lock)
        {
            _selections.Enqueue(profile);
        }
    }

    public bool HasQueuedSessionSelections()
    {
        lock (_lock)
        {
            return _selections.Count > 0;
        }
    }

    /// <summary>
    /// The sessions of the profile's whole group.
    /// </summary>
    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics)
    {
        sessionLogics = SessionLogics.Where(s => IsSameGroup(s.Profile, profile)).ToList();
        return sessionLogics.Count > 0;
    }

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic)
    {
        sessionLogic = SessionLogics.FirstOrDefault(s => s.Profile.ExtractedId == profile.ExtractedId);
        return sessionLogic != null;
    }

    public bool TryDequeueSessionRemoval(out ISessionLogic sessionLogic)
    {
        while (true)
        {
            Profile? profile;
            lock (_lock)
            {
                if (!_removals.TryDequeue(out profile))
                {
                    sessionLogic = null;
                    return false;
                }
            }

            // A profile removed before its session was created has nothing to remove.
            if (TryGetSessionLogic(profile, out sessionLogic))
            {
                return true;
            }
        }
    }

    public bool TryDequeueSessionAddition(out Profile profile)
    {
        lock (_lock)
        {
            return _additions.TryDequeue(out profile);
        }
    }

    public bool TryDequeueSessionSelection(out Profile profile)
    {
        lock (_lock)
        {
            return _selections.TryDequeue(out profile);
        }
    }

    /// <summary>
    /// The highest prioritized profile, within the group of the given profile when one is given.
    /// Null when there is none. A fallback profile (weight 0) comes after the others; otherwise
    /// the order is the order of adding.
    /// </summary>
    public Profile? GetFirstPrioritizedProfile(Profile? groupOf = null)
    {
        lock (_lock)
        {
            return _profiles.Where(p => groupOf == null || IsSameGroup(p, groupOf))
                .OrderBy(p => p.Grouping?.Weight == 0)
                .FirstOrDefault();
        }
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

    private static bool IsSameGroup(Profile profile, Profile other) =>
        profile.ExtractedId == other.ExtractedId ||
        (profile.Grouping != null && profile.Grouping.Name == other.Grouping?.Name);

    private static void Drop(Queue<Profile> queue, Profile profile)
    {
        List<Profile> kept = queue.Where(p => p != profile).ToList();
        queue.Clear();
        kept.ForEach(queue.Enqueue);
    }
}
