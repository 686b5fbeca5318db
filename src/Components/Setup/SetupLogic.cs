using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.ProviderActions;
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
