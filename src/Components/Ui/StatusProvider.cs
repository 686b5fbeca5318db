/*
 * Connects the UI to the session layer: it exposes the current session's state, falling back to
 * defaults kept here when no session is current, forwards UI commands to SetupLogic,
 * SessionCollectionLogic and the settings stores, and re-raises their events as its own. The
 * constructor hooks setup, log, storage and session-collection events; the SessionCollectionLogic
 * setter hooks that object's events, and HandleSessionChanging moves action-center and web-status
 * subscriptions to the new session. State changes generally end with SendCurrentState, which
 * raises OnSendCurrentState so listeners can push fresh state to the UI.
 */
#nullable enable

using System.Linq;
using System.Text.Json;
using Shared.Debug;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.BrowserWindow;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Broker.Tunnel;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Session.Types;
using Shared.Client.Logic.Components.Tunnel;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Utility;
using Shared.Utility.Json;
using Shared.Client.Logic.Components.Controller;

namespace Shared.Client.Logic.Components.Ui;

public class StatusProvider : IActionCenterConsumer
{
    public SetupLogic SetupLogic { get; }


    /// <summary>
    /// Each assignment attaches state, profile-switch and profile-selection handlers to the
    /// assigned instance, and a selected profile id is written to the settings manager. Until this
    /// is assigned, the backing field is null, and members that call into it throw.
    /// </summary>
    public SessionCollectionLogic SessionCollectionLogic
    {
        private get => _sessionCollectionLogic;
        set
        {
            _sessionCollectionLogic = value;
            _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
            _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
            _sessionCollectionLogic.OnProfileSelected += profileId => { _settingsManager.Profile = profileId; };
        }
    }

    public bool IsSessionFallback() => _sessionCollectionLogic.IsFallbackSession();

    public DateTimeOffset GetFirstUnavailableAtInGroup() => _sessionCollectionLogic.GetFirstUnavailableAtInGroup();

    /// <summary>
    /// Every session-dependent member below reads through this, so they all follow whichever
    /// session the collection currently reports.
    /// </summary>
    private ISessionLogic? CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;
    public IActionCenter? ActionCenter => CurrentSessionLogic?.ActionCenter;

    /// <summary>
    /// The fallback is created once per provider, so callers get the same object each time there is
    /// no action center.
    /// </summary>
    public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;

    private readonly AppShortcutStore _defaultShortcutStore =
        new AppShortcutStore(); //empty impl for when central controller not supported

    /// <summary>
    /// As with the shortcut store, a default created once here stands in when no session is
    /// current, so this never returns null.
    /// </summary>
    public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;
    private readonly ControllerDefinedClientSettings _clientSettingsDefault = new();

    public string? HelpUrl => CurrentSessionLogic?.HelpUrl;

    public bool ShouldAutoLogin { get; set; }

    /// <summary>
    /// False when there is no session, and also when the profile has no Grouping.
    /// </summary>
    public bool IsProfileGroup => CurrentSessionLogic?.Profile.Grouping is not null;

    /// <summary>
    /// Never null: the default handler is used with no session or when the session has none.
    /// </summary>
    public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler  ?? _sessionDetailsHandlerDefault;
    private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new SessionDetailsHandler();

    /// <summary>
    /// No session reads as Idle; ReloadWebProfiles relies on Idle to decide whether it may reload
    /// at once.
    /// </summary>
    public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle;
    public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;
    public string? CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;
    public bool HasPendingVersionUpdate => _versionUpdateLogic.HasPendingVersionUpdate();

    /// <summary>
    /// Held by the settings manager; this property only passes reads and writes through.
    /// </summary>
    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _settingsManager.ProfilesControlledByAdminCollectives;
        set => _settingsManager.ProfilesControlledByAdminCollectives = value;
    }

    //Events
    public event SuspendOrResumeDelegate? OnSuspendOrResume;
    public event CleanUpStateDelegate? OnCleanUpState;
    public event SendCurrentStateDelegate? OnSendCurrentState;
    public event SendStoredSettingsDelegate? OnSendStoredSettings;
    public event ShutdownDelegate? OnShutdown;
    public event ReadyDelegate? OnReady;
    /// <summary>
    /// Async event, awaited through AsyncEvent.InvokeAsync before state is re-sent.
    /// </summary>
    public event Func<Task>? OnPendingConsumerActionsUpdatedAsync;
    public event SamlLinkDelegate? OnSendSamlLink;
    public event WeblinkActivatedDelegate? OnSendWeblink;
    public event LogoutDelegate? OnLogout;
    public event System.Action? OnWebStatusUpdated;

    /// <summary>
    /// Hooks setup updates, log saving, secure-storage reloads and session-collection changes;
    /// SessionCollectionLogic is not among the arguments and must be assigned through its property.
    /// </summary>
    public StatusProvider(SetupLogic setupLogic, LogPackageHandler logPackageHandler, ISettingsManager settingsManager,
        ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider,
        IVersionUpdateLogic versionUpdateLogic, AppSettings appSettings, SessionCollection sessionCollection)
    {
        SetupLogic = setupLogic;

        _versionUpdateLogic = versionUpdateLogic;
        //SetupLogic SetupUpdated event
        SetupLogic.OnSetupUpdated += SendCurrentState;

        _logPackageHandler = logPackageHandler;
        _logPackageHandler.OnSaveLogs += HandleSaveLogs;

        _settingsManager = settingsManager;

        _secureStorage = secureStorage;
        _secureStorage.OnReload += ReloadWebProfiles;

        _systemInformationProvider = systemInformationProvider;
        AppSettings = appSettings;
        _sessionCollection = sessionCollection;
        _sessionCollection.OnSessionChanging += HandleSessionChanging;
        _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
    }

    /// <summary>
    /// Returns a new empty list when there is no action center.
    /// </summary>
    public List<IAction> GetPendingConsumerActions()
    {
        return ActionCenter != null ? ActionCenter.GetPendingConsumerActions() : new List<IAction>();
    }
    public IUserAction? GetUserActionFromId(string id) => ActionCenter?.GetUserActionFromId(id);

    public void HandleIsClientUpdatingState(bool isUpdating)
    {
        AppSettings.UpdateClientData.IsClientUpdating = isUpdating;
        SendCurrentState();
    }

    /// <summary>
    /// Records a switch in progress with the current time; HandleOnFinishProfileSwitch later turns
    /// it into Done.
    /// </summary>
    private void HandleOnStartProfileSwitch()
    {
        AppSettings.LastProfileSwitch = new SwitchingProfileInformation
        {
            SwitchingStatus = ProfileSwitching.Switching,
            Timestamp = DateTimeOffset.Now
        };
        SendCurrentState();
    }

    /// <summary>
    /// Only a switch still marked Switching becomes Done, so a finish without a matching start
    /// leaves LastProfileSwitch as it is; unlike the start handler, this sends no state.
    /// </summary>
    private void HandleOnFinishProfileSwitch()
    {
        if (AppSettings.LastProfileSwitch.SwitchingStatus == ProfileSwitching.Switching)
        {
            AppSettings.LastProfileSwitch = new SwitchingProfileInformation
            {
                SwitchingStatus = ProfileSwitching.Done,
                Timestamp = DateTimeOffset.Now
            };
        }
    }

    /// <summary>
    /// Detaches the forwarding handlers from whatever session the collection currently reports,
    /// then attaches them to sessionLogic. Because removal comes first, passing the session that is
    /// already current does not double its handlers. A null sessionLogic leaves nothing attached.
    /// </summary>
    private void HandleSessionChanging(ISessionLogic? sessionLogic)
    {
        if (ActionCenter != null)
        {
            ActionCenter.OnPendingConsumerActionsUpdatedAsync -= NotifyOnPendingConsumerActionsUpdatedAsync;
            ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
            ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
            ActionCenter.OnSendCurrentState -= SendCurrentState;
        }

        if (SessionDetailsHandler != null)
        {
            SessionDetailsHandler.OnWebStatusUpdated -= NotifyOnWebStatusUpdated;
        }

        if (sessionLogic == null)
        {
            Log.Info("No session currently in use");
            return;
        }

        sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += NotifyOnWebStatusUpdated;
        // Raised at once so listeners refresh web status for the new session without waiting for
        // its first update.
        OnWebStatusUpdated?.Invoke();
        Log.Debug("Session has been updated");

        sessionLogic.ActionCenter.OnPendingConsumerActionsUpdatedAsync += NotifyOnPendingConsumerActionsUpdatedAsync;
        sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
        sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
        sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
    }

    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }

    public void CleanState()
    {
        Log.Debug("Clean state");
        OnCleanUpState?.Invoke();
    }

    /// <summary>
    /// A profile reload deferred by ReloadWebProfiles while a connection was active runs here after
    /// logout; the flag is cleared first so each deferred reload starts only once.
    /// </summary>
    public void Logout(bool clearCredentials)
    {
        Log.Debug("Logging out");
        _sessionCollectionLogic.Logout(clearCredentials, null);

        if (_profilesNeedReload)
        {
            _profilesNeedReload = false;
            // Not awaited: Logout returns before the reload finishes.
            _ = SetupLogic.ReloadProfilesForWebAsync();
        }
    }

    /// <summary>
    /// Suspends the sessions first, then raises OnSuspendOrResume and re-sends state.
    /// </summary>
    public async Task SuspendAsync()
    {
        Log.Debug("Suspending");
        await SessionCollectionLogic.SuspendAsync();
        NotifyOnSuspendOrResume();
    }

    public void Resume()
    {
        Log.Debug("Resuming");
        SessionCollectionLogic.Resume();
        NotifyOnSuspendOrResume();
    }

    public void Shutdown()
    {
        Log.Debug("Shutting down");
        OnShutdown?.Invoke();
    }

    /// <summary>
    /// Returns as soon as SetProfileAsync has started; the switch itself continues without being
    /// awaited.
    /// </summary>
    public void SwitchProfile(string id)
    {
        Log.Debug($"Switch profile {id}");
        _ = SetupLogic.SetProfileAsync(id);
    }

    public void AbortProfileSelection()
    {
        _sessionCollectionLogic.AbortProfileSelection();
    }

    public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;

    /// <summary>
    /// Failover state is kept in SessionCollectionLogic; this and the two members below only pass
    /// through to it.
    /// </summary>
    public void MarkCollectiveFailoverPending()
    {
        _sessionCollectionLogic.MarkFailoverPending();
    }

    public bool CollectiveFailoverJustCompleted => _sessionCollectionLogic.FailoverJustCompleted;

    public void ClearCollectiveFailoverJustCompleted()
    {
        _sessionCollectionLogic.ClearFailoverJustCompleted();
    }

    /// <summary>
    /// Reloads at once only when the status is Idle, which also covers having no session; otherwise
    /// it sets _profilesNeedReload so that Logout performs the reload later.
    /// </summary>
    public void ReloadWebProfiles()
    {
        Log.Info("Signal received for reloading web profiles.");
        
        if (ConnectionStatus is ConnectionStatus.Idle)
        {
            _ = SetupLogic.ReloadProfilesForWebAsync();
        }
        else
        {
            _profilesNeedReload = true;
        }
    }

    /// <summary>
    /// Starts one RemoveProfileAsync per profile and awaits none of them, so removals may still be
    /// running when this returns.
    /// </summary>
    public void ClearProfiles()
    {
        foreach (Profile profile in _sessionCollection.Profiles)
        {
            _ = SetupLogic.RemoveProfileAsync(profile);
        }
    }

    /// <summary>
    /// Wipes secure storage, then settings; no state update is sent.
    /// </summary>
    public void WipeData()
    {
        Log.Debug("Wiping data");
        _secureStorage.Wipe();
        _settingsManager.Wipe();
    }

    /// <summary>
    /// Handles the UI's ready signal. A non-empty stored-settings blob is loaded into secure
    /// storage first, and only then are AutoSaml and NoIntroMessage copied from the settings
    /// manager, so they reflect the blob. ShouldAutoLogin is set last, after OnReady and the state
    /// update, so handlers of those still see its previous value.
    /// </summary>
    public void Ready(ReadyParams readyParams)
    {
        if (Log.IsDebugEnabled)
        {
            // Only AutoLogin is serialized, so the settings blob stays out of the log.
            Log.Debug("NotifyOnReady with '" + Serializer.ToJson(new { readyParams.AutoLogin }) + "'");
        }

        Log.Trace("Received ready");

        if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
        {
            Log.Info("Received storage blob from the UI.");
            _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);
            AppSettings.AutoSaml = _settingsManager.AutoSaml;
            AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
            if (AppSettings.NoIntroMessage)
            {
                // With the intro turned off, the current session's banner, or the default details
                // when there is no session, counts as already shown.
                SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
            }
        }

        OnReady?.Invoke();

        SendCurrentState();

        ShouldAutoLogin = readyParams.AutoLogin;
    }

    /// <summary>
    /// Each setter below changes AppSettings and passes it to UpdateSettings, which persists the
    /// flags and re-sends state.
    /// </summary>
    public void SetAutoStart(bool autoStart)
    {
        AppSettings.AutoStart = autoStart;
        UpdateSettings(AppSettings);
    }

    public void SetAutoSaml(bool autoSaml)
    {
        AppSettings.AutoSaml = autoSaml;
        UpdateSettings(AppSettings);
    }

    public void SetPinCaching(bool pinCaching)
    {
        AppSettings.PinCaching = pinCaching;
        UpdateSettings(AppSettings);
    }

    /// <summary>
    /// Changes only the language; unlike the setters around it, this neither persists anything nor
    /// sends state.
    /// </summary>
    public void SetLocale(string locale)
    {
        Log.Info($"Setting locale to {locale}.");
        I18NHelper.SetLanguageFromLocale(locale);
    }

    public void SetNoIntroMessage(bool noIntroMessage)
    {
        AppSettings.NoIntroMessage = noIntroMessage;
        UpdateSettings(AppSettings);
    }

    /// <summary>
    /// locale, os, deviceId and browser go to the system information provider, and host is kept in
    /// AppSettings.BrowserHost; no state is sent.
    /// </summary>
    public void SetSystemInformation(string? locale, string? os, string? version, string? deviceId, object? browser, string host)
    {
        Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
        _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
        AppSettings.BrowserHost = host;
    }

    public Task<string> SaveLogsAsync()
    {
        return _logPackageHandler.SaveLogsAsync();
    }
    
    public void PortalIntroductionShown()
    {
        SessionCollectionLogic.PortalBannerShown();
    }

    public void SendStoredSettings(string? secureStorageBlob)
    {
        OnSendStoredSettings?.Invoke(secureStorageBlob);
    }

    /// <summary>
    /// When the settings manager runs as a service, nothing is persisted and no state is sent, yet
    /// the caller's AppSettings change still stands. Otherwise all four flags are copied over, and
    /// turning pin caching off removes the cached PIN of a selected certificate profile at once.
    /// </summary>
    private void UpdateSettings(AppSettings settings)
    {
        Log.Trace("[NotifyOnSettingsUpdated]");

        if (_settingsManager.IsService)
        {
            return;
        }

        _settingsManager.AutoStart = settings.AutoStart;
        _settingsManager.AutoSaml = settings.AutoSaml;
        _settingsManager.PinCaching = settings.PinCaching;
        _settingsManager.NoIntroMessage = settings.NoIntroMessage;

        if (!settings.PinCaching && _sessionCollection.SelectedProfile?.IdentityProvider is CertificateProvider certificateProvider)
        {
            certificateProvider.SecureCertificate.RemoveCertificatePin();
        }

        SendCurrentState();
    }

    private void NotifyOnSuspendOrResume()
    {
        Log.Trace("[NotifyOnSuspendOrResume]");

        OnSuspendOrResume?.Invoke();
        SendCurrentState();
    }

    /// <summary>
    /// Marks the client as updating and sends state before the awaited update, so the UI can show
    /// progress. On success the error fields are cleared but IsClientUpdating stays true; on
    /// failure the error text is recorded and the flag is reset. State is sent again in both cases,
    /// and the result is returned as received.
    /// </summary>
    public async Task<(bool success, ErrorMessage message)> StartUpdatingAsync()
    {
        AppSettings.UpdateClientData.IsClientUpdating = true;
        SendCurrentState();

        (bool success, ErrorMessage message) = await _versionUpdateLogic.StartUpdatingAsync();
        if (success)
        {
            AppSettings.UpdateClientData.HasError = false;
            AppSettings.UpdateClientData.ErrorMessage = null;
        }
        else
        {
            AppSettings.UpdateClientData.HasError = true;
            AppSettings.UpdateClientData.ErrorMessage = message.Message;
            AppSettings.UpdateClientData.IsClientUpdating = false;
        }

        SendCurrentState();
        return (success, message);
    }

    /// <summary>
    /// Null settings or a null collective identifier end the call without sending state.
    /// applyProfilesDirectly also turns on ShouldAutoLogin. When HandleProfileConfiguration returns
    /// true, a user action is added whose callback applies the configurations from disk; otherwise
    /// the profile-configuration action is removed.
    /// </summary>
    public async Task NotifyOnProfileConfigurationsUpdatedAsync(
        ProfileSettingsContract profileSettings,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier,
        bool applyProfilesDirectly)
    {
        Log.Trace("[NotifyOnProfileConfigurationReceived]");

        if (profileSettings == null)
        {
            Log.Debug("Empty profile configuration received. Disregarding.");
            return;
        }

        if (configuringCollectiveIdentifier == null)
        {
            Log.Warn("Not possible to configure profiles without collective identifier.");
            return;
        }

        if (applyProfilesDirectly)
        {
            ShouldAutoLogin = true;
        }

        if (SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly))
        {
            await _sessionCollectionLogic.AddProfileConfigurationUserActionAsync(
                () => SetupLogic.ApplyProfileConfigurationsFromDiskAsync()
            );
        }
        else
        {
            await _sessionCollectionLogic.RemoveProfileConfigurationUserActionAsync().ConfigureAwait(false);
        }

        SendCurrentState();
    }

    /// <summary>
    /// Awaits every OnPendingConsumerActionsUpdatedAsync handler through AsyncEvent before
    /// re-sending state.
    /// </summary>
    private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
    {
        Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
        await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);

        SendCurrentState();
    }

    /// <summary>
    /// Without an instance, only the first subscriber receives the link, called through
    /// DynamicInvoke with a null instance; with an instance, every subscriber receives it.
    /// </summary>
    private void NotifyOnSendSamlLink(string url, Guid? instance)
    {
        Log.Trace("[NotifyOnSendSamlLink]");
        if (instance is null)
        {
            OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, null);
        }
        else
        {
            OnSendSamlLink?.Invoke(url, instance);
        }
    }

    private void NotifyOnSendWeblink(string url)
    {
        Log.Trace("[NotifyOnSendWeblink]");
        OnSendWeblink?.Invoke(url);
    }

    private void NotifyOnWebStatusUpdated() => OnWebStatusUpdated?.Invoke();

    /// <summary>
    /// Adds the current session's extra info to the log directory when a session exists, and
    /// returns the shortcut store, which is the default one when there is no action center.
    /// </summary>
    private AppShortcutStore HandleSaveLogs(string systemTempDir)
    {
        CurrentSessionLogic?.LogExtraInfo(systemTempDir);
        return AppShortcutStore;
    }

    private readonly LogPackageHandler _logPackageHandler;
    public LogPackageHandler LogPackageHandler => _logPackageHandler;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;

    private readonly ISystemInformationProvider _systemInformationProvider;
    /// <summary>
    /// Shared with callers and changed in place; the setters here change it before persisting.
    /// </summary>
    public readonly AppSettings AppSettings;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    /// <summary>
    /// Set by ReloadWebProfiles when the status is not Idle, and cleared by Logout when it runs the
    /// deferred reload.
    /// </summary>
    private bool _profilesNeedReload;

    private readonly SessionCollection _sessionCollection;
    /// <summary>
    /// Starts as null; the SessionCollectionLogic setter must run before any member that uses it.
    /// </summary>
    private SessionCollectionLogic _sessionCollectionLogic = null!;
}
