using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// Keeps the profiles: adds, removes and selects them, and applies profile configurations from
/// controllers. The stored profiles go to the session collection at start, the last selected one
/// (ISettingsManager.Profile) queued for selection.
/// </summary>
public class SetupLogic
{
    private readonly Setup _setup;
    private readonly SessionCollection _sessionCollection;

    public SetupLogic(Setup setup, SessionCollection sessionCollection, ISettingsManager settingsManager)
    {
        _setup = setup;
        _sessionCollection = sessionCollection;
        _setup.Profiles.ForEach(_sessionCollection.AddProfile);
        _sessionCollection.QueueSessionSelection(GetProfile(settingsManager.Profile));
    }

    public event Action? OnSetupUpdated;

    public Profile? GetProfile(string id)
    {
        lock (_setup)
        {
            return _setup.Profiles.FirstOrDefault(p => p.ExtractedId == id);
        }
    }

    /// <summary>
    /// Adds the profile unless one with its id exists, and selects it.
    /// </summary>
    public Task AddProfileAsync(Profile profile)
    {
        lock (_setup)
        {
            if (GetProfile(profile.ExtractedId) is { } existing)
            {
                profile = existing;
            }
            else
            {
                Log.Info("Adding " + profile.ToLogString());
                _setup.Profiles.Add(profile);
                _setup.Save();
                _sessionCollection.AddProfile(profile);
            }
        }

        _sessionCollection.EnqueueSessionSelection(profile);
        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    public Task ReloadProfilesForWebAsync()
    {
        throw new NotImplementedException();
    }

    public Task SetProfileAsync(string id)
    {
        if (GetProfile(id) is not { } profile)
        {
            Log.Warn($"No profile with id '{id}' to select.");
            return Task.CompletedTask;
        }

        _sessionCollection.EnqueueSessionSelection(profile);
        return Task.CompletedTask;
    }

    public Task RemoveProfileAsync(Profile profile)
    {
        Log.Info("Removing " + profile.ToLogString());
        lock (_setup)
        {
            _setup.Profiles.Remove(profile);
            _setup.Save();
        }

        _sessionCollection.RemoveProfile(profile);
        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns true when the configuration is kept to be applied after the user accepts it.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyDirectly)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Nothing is kept on disk yet: HandleProfileConfiguration is not written.
    /// </summary>
    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        return Task.CompletedTask;
    }

    public bool ShouldTryReconnectOnTokenRenewal()
    {
        throw new NotImplementedException();
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        if (_sessionCollection.SelectedProfile is { } selected &&
            _sessionCollection.TryGetSessionLogics(selected, out List<ISessionLogic> sessionLogics))
        {
            sessionLogics.ForEach(sessionLogic => sessionLogic.UnavailableAt = default);
        }
    }

    /// <summary>
    /// Selects the first prioritized profile of the selected one's group again.
    /// </summary>
    public void RefreshSelectedProfile()
    {
        if (_sessionCollection.SelectedProfile is { } selected)
        {
            _sessionCollection.QueueSessionSelection(_sessionCollection.GetFirstPrioritizedProfile(selected));
        }
    }
}
