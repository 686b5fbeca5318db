using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// Keeps the profiles: adds, removes and selects them, and applies profile configurations from
/// controllers. The stored profiles go to the session collection at start, the last selected one
/// (ISettingsManager.Profile) queued for selection. A profile configuration replaces the profiles
/// of the collective (the CA) that sent it.
/// </summary>
public class SetupLogic
{
    private readonly Setup _setup;
    private readonly SessionCollection _sessionCollection;
    private readonly ISettingsManager _settingsManager;

    public SetupLogic(Setup setup, SessionCollection sessionCollection, ISettingsManager settingsManager)
    {
        _setup = setup;
        _sessionCollection = sessionCollection;
        _settingsManager = settingsManager;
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
    /// Returns true when the configuration is kept to be applied after the user accepts it. One
    /// that is not controlled by an administrator, or that the profiles already follow, is
    /// dropped.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyDirectly)
    {
        string collective = configuringCollectiveIdentifier.CaSha256ThumbprintLower;
        IReadOnlyList<string> controlled = _settingsManager.ProfilesControlledByAdminCollectives;
        if (controlled.Contains(collective) != profileSettings.ControlledByAdmin)
        {
            _settingsManager.ProfilesControlledByAdminCollectives = profileSettings.ControlledByAdmin
                ? [.. controlled, collective]
                : controlled.Where(c => c != collective).ToList();
        }

        bool change = profileSettings.ControlledByAdmin && !IsApplied(collective, profileSettings);
        lock (_setup)
        {
            _setup.ProfileConfigurations.Remove(collective);
            if (change && !applyDirectly)
            {
                Log.Info($"Keeping the profile configuration of '{configuringCollectiveIdentifier.ControllerHost}' until it is accepted.");
                _setup.ProfileConfigurations[collective] = profileSettings;
            }

            _setup.Save();
        }

        if (change && applyDirectly)
        {
            ApplyProfileConfiguration(collective, profileSettings);
        }

        return change && !applyDirectly;
    }

    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        List<KeyValuePair<string, ProfileSettingsContract>> configurations;
        lock (_setup)
        {
            configurations = _setup.ProfileConfigurations.ToList();
            _setup.ProfileConfigurations.Clear();
            _setup.Save();
        }

        configurations.ForEach(configuration => ApplyProfileConfiguration(configuration.Key, configuration.Value));
        return Task.CompletedTask;
    }

    private void ApplyProfileConfiguration(string collective, ProfileSettingsContract profileSettings)
    {
        List<Profile> wanted = ParseProfiles(profileSettings);
        List<Profile> removed, added;
        lock (_setup)
        {
            removed = _setup.Profiles.Where(p => p.CaFingerprint == collective && wanted.All(w => w.ExtractedId != p.ExtractedId)).ToList();
            added = wanted.Where(w => GetProfile(w.ExtractedId) == null).ToList();
            removed.ForEach(p => _setup.Profiles.Remove(p));
            _setup.Profiles.AddRange(added);
            _setup.Save();
        }

        Log.Info($"Profile configuration applied: removed [{string.Join(", ", removed.Select(p => p.ExtractedId))}], added [{string.Join(", ", added.Select(p => p.ExtractedId))}].");
        removed.ForEach(_sessionCollection.RemoveProfile);
        added.ForEach(_sessionCollection.AddProfile);
        OnSetupUpdated?.Invoke();
    }

    private bool IsApplied(string collective, ProfileSettingsContract profileSettings)
    {
        lock (_setup)
        {
            return _setup.Profiles.Where(p => p.CaFingerprint == collective).Select(p => p.ExtractedId).ToHashSet()
                .SetEquals(ParseProfiles(profileSettings).Select(p => p.ExtractedId));
        }
    }

    private static List<Profile> ParseProfiles(ProfileSettingsContract profileSettings)
    {
        List<Profile> profiles = [];
        foreach (string url in profileSettings.Profiles)
        {
            try
            {
                profiles.Add(Profile.FromUrl(url));
            }
            catch (ErrorMessageException e)
            {
                Log.Warn($"Profile '{url}' of a profile configuration is skipped: {e.Message}");
            }
        }

        return profiles;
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
