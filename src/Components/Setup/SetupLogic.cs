using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.ProviderActions;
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

    /// <summary>
    /// How often a fallback session tries whether a profile above it is back.
    /// </summary>
    private static readonly TimeSpan _reconnectCheckPeriod = TimeSpan.FromSeconds(10);

    private DateTimeOffset _lastReconnectCheck;
    private ReconnectFallbackProfileAction? _reconnectOffer;
    private bool? _reconnectAccepted;

    public SetupLogic(Setup setup, SessionCollection sessionCollection, ISettingsManager settingsManager)
    {
        _setup = setup;
        _sessionCollection = sessionCollection;
        _settingsManager = settingsManager;
        _setup.Profiles.ForEach(_sessionCollection.AddProfile);
        _sessionCollection.QueueSessionSelection(GetProfile(settingsManager.Profile));
        _sessionCollection.OnSessionChanging += _ => DropReconnectOffer();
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

    /// <summary>
    /// Makes the profiles those stored (a web client's storage blob replaces the file), and
    /// selects the stored selected one.
    /// </summary>
    public async Task ReloadProfilesForWebAsync()
    {
        List<Profile> stored = _setup.LoadProfiles();
        List<Profile> current;
        lock (_setup)
        {
            current = _setup.Profiles.ToList();
        }

        foreach (Profile profile in current.Where(p => stored.All(s => s.ExtractedId != p.ExtractedId)))
        {
            await RemoveProfileAsync(profile);
        }

        foreach (Profile profile in stored.Where(s => GetProfile(s.ExtractedId) == null))
        {
            await AddProfileAsync(profile);
        }

        _sessionCollection.QueueSessionSelection(GetProfile(_settingsManager.Profile));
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

    /// <summary>
    /// Asked on the fallback session's controller passes: true once the user accepted the offer to
    /// reconnect to the primary. Until the user answers, it offers that when a profile ranked above
    /// the current one in its group can be reached; after a refusal it stays on the fallback until
    /// the next switch.
    /// </summary>
    public bool ShouldTryReconnectOnTokenRenewal()
    {
        if (_reconnectOffer != null)
        {
            // An acceptance counts once; the offer then stays answered until the next switch.
            bool accepted = _reconnectAccepted == true;
            _reconnectAccepted = _reconnectAccepted == null ? null : false;
            return accepted;
        }

        if (DateTimeOffset.UtcNow - _lastReconnectCheck < _reconnectCheckPeriod ||
            _sessionCollection.CurrentSessionLogic is not { } current ||
            !_sessionCollection.TryGetSessionLogics(current.Profile, out List<ISessionLogic> group))
        {
            return false;
        }

        _lastReconnectCheck = DateTimeOffset.UtcNow;
        if (group.ByPriority().TakeWhile(s => s != current)
            .FirstOrDefault(s => s.IsControllerReachable(CancellationToken.None).GetAwaiter().GetResult() == true) is { } primary)
        {
            Log.Info($"Offering to reconnect to the {primary.Profile.ToLogString()}.");
            _reconnectOffer = new ReconnectFallbackProfileAction(primary.Profile.Name);
            (current.ActionCenter as Ui.ActionCenter)?.RequestNewInputAsync(_reconnectOffer).GetAwaiter().GetResult();
        }

        return false;
    }

    /// <summary>
    /// The user's answer to the offer to reconnect to the primary profile.
    /// </summary>
    public async Task AnswerReconnectOfferAsync(string id, bool reconnect)
    {
        if (_reconnectOffer is not { } offer || offer.Id != id)
        {
            Log.Warn($"No offer to reconnect with id '{id}'.");
            return;
        }

        Log.Info(reconnect ? "Reconnecting to the primary profile." : "Staying on the fallback profile.");
        _reconnectAccepted = reconnect;
        await ((_sessionCollection.CurrentSessionLogic?.ActionCenter as Ui.ActionCenter)?.RemoveRequestAsync(offer) ?? Task.CompletedTask)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The profiles of the current group count as available again.
    /// </summary>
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

    /// <summary>
    /// An offer belongs to the session it was made on; a switch withdraws it.
    /// </summary>
    private void DropReconnectOffer()
    {
        if (_reconnectOffer != null && _sessionCollection.CurrentSessionLogic?.ActionCenter is Ui.ActionCenter actionCenter)
        {
            _ = actionCenter.RemoveRequestAsync(_reconnectOffer, true);
        }

        _reconnectOffer = null;
        _reconnectAccepted = null;
    }
}
