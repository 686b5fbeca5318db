/*
 * Runs one profile's session as a small state machine: it starts in IdleState, CreateAsync moves
 * it to LoggingInState, and each ProcessAsync tick first applies any state queued by Logout and
 * then lets the current state do its work. The internal Process methods hold the per-state work:
 * signing in, driving the connected sub-logics, and tearing the session down before returning to
 * LoggingInState. PrepareStateAsync builds the sub-logics a state needs, and DiscardStateAsync
 * releases them in stages. Event handlers wired in the constructor pass token, controller, update
 * and UI events on to the status provider and sub-logics; DisposeAsync unwires them. Updates that
 * arrive before sign-in are buffered in the login data until the user action logic exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Extensions;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
///     Connects all logic and controls application flow.
/// </summary>
public class SessionLogic : IStateLogic, ISessionLogic
{
    /// <summary>
    ///     How many of the sites in a profile are currently connected.
    /// </summary>
    public enum ConnectedSitesStatus
    {
        /// <summary>
        /// Reported by GetConnectedSites, which passes through whatever the sites logic returns.
        /// </summary>
        None = 0,
        Partially = 1,
        All = 2
    }

    /// <summary>
    /// Guards _lastNetworkActivity, which the VPN driver's idle callback and PrepareStateAsync
    /// write and EvaluateIdleTimeoutAsync reads. A DateTimeOffset is wider than a machine word, so
    /// an unlocked read could see a half-written value.
    /// </summary>
    private readonly Object _networkActivityLock = new();
    /// <summary>
    /// Exists only from entering LoggedInState until DisconnectingState is discarded, like the site
    /// status provider, VPN driver, device network and sites logics below.
    /// </summary>
    private ClientApps.ClientAppLogic _clientAppLogic;
    private readonly ClientType _clientType;
    private readonly ConnectedLogicFactory _connectedLogicFactory;
    private readonly ControllerApi _controllerApi;
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly LoginData _loginData;
    private readonly LoginLogicFactory _loginLogicFactory;
    private readonly IPlatformTools _platformTools;
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;
    private readonly StatusProvider _statusProvider;
    /// <summary>
    /// Stays null until logged in. IsSuspended and Resume use its nullness to tell whether there is
    /// a connected session at all.
    /// </summary>
    private SiteStatusProvider _siteStatusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ICertificateProvider _certificateProvider;
    private ControllerDefinedClientSettings _clientSettings;
    private ControllerLogic _controllerLogic;
    private string _helpUrl;
    /// <summary>
    /// Starts as IdleState and is replaced only in UpdateInternalStateAsync, and only when the
    /// current state accepts the transition.
    /// </summary>
    private SessionLogicState _internalState;
    /// <summary>
    /// Reset when LoggedInState is prepared, so the network idle timeout counts from sign-in rather
    /// than from construction.
    /// </summary>
    private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;
    private IDeviceNetworkLogic _deviceNetworkLogic;
    /// <summary>
    /// Single slot filled by Logout and emptied at the start of the next ProcessAsync. A second
    /// Logout before then overwrites the first, but its flag and message replace the earlier ones
    /// as well.
    /// </summary>
    private SessionLogicState _queuedState;
    /// <summary>
    /// Read both when wiping stored login data in ProcessDisconnectingAsync and when handing over
    /// to the login logic in ProcessLoggingInAsync.
    /// </summary>
    private bool _removeCredentialsOnLogout;
    /// <summary>
    /// Set at the start of DisposeAsync. It is checked only before triggering a client auto-update.
    /// </summary>
    private bool _disposing;
    /// <summary>
    /// Handed to the login logic once and then cleared, so the message is shown on a single login
    /// pass.
    /// </summary>
    private ErrorMessage _logoutErrorMessage;
    private LoginLogic _loginLogic;
    private UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private SitesLogic _sitesLogic;
    private VpnDriverLogic _vpnDriverLogic;

    private SessionLogic(ActionCenter actionCenter,
        Profile profile,
        ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider,
        SessionDetailsHandler sessionDetailsHandler,
        ICertificateProvider certificateProvider,
        ClientType clientType,
        ControllerApi controllerApi,
        ControllerLoginApi controllerLoginApi)
    {
        ActionCenter = actionCenter;
        // The session starts idle. CreateAsync performs the first real transition, because a
        // constructor cannot await it.
        _internalState = new IdleState(this);
        Profile = profile;
        _tokenProvider = tokenProvider;
        _deviceClaimsHandler = deviceClaimsHandler;
        _loginLogicFactory = loginLogicFactory;
        _connectedLogicFactory = connectedLogicFactory;
        _versionUpdateLogic = versionUpdateLogic;
        _statusProvider = statusProvider;
        _certificateProvider = certificateProvider;
        _settingsManager = appConfig.SettingsManager;
        _secureStorage = appConfig.SecureStorage;
        _platformTools = appConfig.PlatformTools;
        SessionDetailsHandler = sessionDetailsHandler;
        _clientType = clientType;
        _controllerApi = controllerApi;
        _controllerLoginApi = controllerLoginApi;
        // Copies the controller URL and identity provider from the profile. The same object also
        // buffers consumables until the user action logic is created.
        _loginData = new LoginData
        {
            ControllerUrl = profile.ControllerUrl,
            IdentityProvider = profile.IdentityProvider
        };

        // Each subscription here has a matching removal in DisposeAsync. A handler added without
        // one would keep this instance reachable from the long-lived publishers.
        ActionCenter.OnAppShortcutLaunchedAsync += HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed += _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;
        ActionCenter.OnAutoLoginCancelledAsync += HandleAutoLoginCancelledAsync;
        tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
        tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
        tokenProvider.OnEntitlementTokensUpdated += SessionDetailsHandler.OnNewEntitlementTokensAsync;
        tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdatedAsync;
        SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;
        _controllerApi.OnForceProfileSettingsAsync += HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
        _versionUpdateLogic.UpdateStateChangedAsync += HandleUpdateStateChangedAsync;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;
    }

    /// <summary>
    ///     The current connection state of this session.
    ///     Not to be confused with the VPN connection state in VpnDriverLogic.
    /// </summary>
    public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;

    /// <summary>
    ///     Interface used by UI/remote-control to get UI events.
    /// </summary>
    public IActionCenter ActionCenter { get; }

    /// <summary>
    ///     Keeps the details of the current session.
    /// </summary>
    public SessionDetailsHandler SessionDetailsHandler { get; }

    /// <summary>
    ///     License is invalid.
    /// </summary>
    public bool IsSuspended => _siteStatusProvider?.Suspended ?? false;

    /// <summary>
    ///     Profile that session is bound to.
    /// </summary>
    public Profile Profile { get; }

    /// <summary>
    /// Set to the current UTC time when the controller proves unreachable or a collective failover
    /// starts from this session.
    /// </summary>
    public DateTimeOffset UnavailableAt { get; set; }
    public Guid? RetryGuid { get; set; }

    /// <summary>
    ///     Client settings controlled by controller and that the UI should be aware of
    ///     Updating this will send current state to the UI
    /// </summary>
    public ControllerDefinedClientSettings ClientSettings
    {
        get => _clientSettings;
        private set
        {
            // Every assignment pushes the full state to the UI, even when the value is unchanged.
            Log.Debug($"New client settings from controller.");
            _clientSettings = value;
            _statusProvider.SendCurrentState();
        }
    }

    /// <summary>
    ///     Help URL populated by controller, defined in admin.  Will not be present elsewhere.
    /// </summary>
    public string HelpUrl
    {
        get => _helpUrl;
        private set
        {
            _helpUrl = value;
            _statusProvider.SendCurrentState();
        }
    }

    /// <summary>
    /// Built afresh on every read from the CA certificate's lowercase SHA-256 thumbprint and the
    /// controller host. It therefore follows a changed certificate or URL.
    /// </summary>
    private ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier =>
        new(_certificateProvider.CaCertificate.GetSha256ThumbprintLower(),
            _loginData.ControllerUrl.Url.Host);


    /// <summary>
    ///    The status of this logic with respect to fulfilling its normal operation.
    /// </summary>
    public LogicStatus Status => _vpnDriverLogic.Status switch
    {
        LogicStatus.Working => LogicStatus.Working,
        _ => _sitesLogic.Status != LogicStatus.Working ? LogicStatus.Idle : LogicStatus.Working
    };

    /// <summary>
    ///     Create a new session logic instance.
    /// </summary>
    public static async Task<SessionLogic> CreateAsync(ActionCenter actionCenter,
        Profile profile,
        ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider,
        SessionDetailsHandler sessionDetailsHandler,
        ICertificateProvider certificateProvider,
        ClientType clientType,
        ControllerApi controllerApi,
        ControllerLoginApi controllerLoginApi)
    {
        // The constructor is private so every instance goes through this method and has attempted
        // the move to LoggingInState before it is returned.
        var instance = new SessionLogic(actionCenter,
            profile,
            tokenProvider,
            deviceClaimsHandler,
            loginLogicFactory,
            connectedLogicFactory,
            appConfig,
            versionUpdateLogic,
            statusProvider,
            sessionDetailsHandler,
            certificateProvider,
            clientType,
            controllerApi,
            controllerLoginApi);
        await instance.UpdateInternalStateAsync(new LoggingInState(instance));

        return instance;
    }

    /// <summary>
    ///     Called when logic is destroyed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Log.Debug("Begin dispose");
        // Set before anything is released, so an entitlement update that arrives while disposing
        // does not start an auto-update.
        _disposing = true;
        ActionCenter.OnAppShortcutLaunchedAsync -= HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed -= _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;
        ActionCenter.OnAutoLoginCancelledAsync -= HandleAutoLoginCancelledAsync;
        _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
        _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
        _tokenProvider.OnEntitlementTokensUpdated -= SessionDetailsHandler.OnNewEntitlementTokensAsync;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdatedAsync;
        SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;
        _versionUpdateLogic.UpdateStateChangedAsync -= HandleUpdateStateChangedAsync;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;
        _controllerApi.OnForceProfileSettingsAsync -= HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;
        _logoutErrorMessage = null;

        // Each sub-logic is disposed only if it was created. A session that never signed in has
        // only its login logic.
        if (_controllerLogic is not null)
        {
            await _controllerLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_loginLogic is not null)
        {
            await _loginLogic.DisposeAsync().ConfigureAwait(false);
        }
        
        if (_sitesLogic is not null)
        {
            await _sitesLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_userActionLifeCycleLogic is not null)
        {
            await _userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_deviceNetworkLogic is not null)
        {
            // The handlers are detached before Dispose, so a late event cannot call back into a
            // half-disposed session.
            _deviceNetworkLogic.OnSuspendAsync -= HandleNetworkSuspendAsync;
            _deviceNetworkLogic.OnResume -= HandleNetworkResume;
            _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
            _deviceNetworkLogic.Dispose();
        }

        _clientAppLogic?.Dispose();
        _siteStatusProvider?.Dispose();
        _vpnDriverLogic?.Dispose();
        // The ControllerLoginApi passed in at creation is disposed here unconditionally, so this
        // session owns it and it must not be reused afterwards.
        _controllerLoginApi.Dispose();
        Log.Debug("Dispose finished");
    }
    
    /// <summary>
    ///     Put client in suspended state, and shut down VPN connections.
    /// </summary>
    public async Task SuspendAsync(bool byPolicy = false)
    {
        // A disconnected session has no connections to shut down, and its site logics may not
        // exist.
        if (ConnectionStatus.IsDisconnected())
        {
            // nothing to do when disconnected
            return;
        }

        if (_siteStatusProvider != null)
        {
            // This flag is what IsSuspended reports. While it is set, ProcessSubLogicAsync stops
            // after the device network step.
            _siteStatusProvider.Suspended = true;
        }

        SessionDetailsHandler.Suspend(byPolicy);
        var currentTime = Time.GetTimeInSecondsSinceStart();
        // Passes a freshly constructed Sites object marked as changed, so the sites logic
        // reconciles against it. The VPN driver and client apps are then processed in the same
        // call so they react at once.
        await _sitesLogic.SynchronizeSitesAsync(new Sites.Types.Sites(), true, currentTime).ConfigureAwait(false);
        ProcessVpnDriver(currentTime);
        await _clientAppLogic.ProcessAsync();
    }

    /// <summary>
    ///     Reset down time stamp for all sites that has a down timestamp.
    /// </summary>
    public void ResetAllSitesDownTimeStamp()
    {
        _sitesLogic?.ResetAllSitesDownTimeStamp();
    }

    /// <summary>
    ///     Put client in normal state, make connections if needed.
    /// </summary>
    public void Resume()
    {
        // The state is set to Connecting before anything else, so the UI shows the resume even
        // when no session exists yet.
        _internalState.ConnectionStatus = ConnectionStatus.Connecting;
        _controllerLogic?.ForceDeviceClaimUpdate();
        SessionDetailsHandler.Resume();
        if (_siteStatusProvider == null)
        {
            // we do not have a username/password and need to show the login dialog, nothing else to do
            return;
        }

        _siteStatusProvider.Suspended = false;
        // Asks the site status provider to reload the site configuration now that the session is
        // no longer suspended.
        _siteStatusProvider.UpdateSiteConfig();
    }

    public void PortalBannerShown()
    {
        SessionDetailsHandler.OnPortalBannerShown();
    }

    public async Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
    {
        // Wrapped as a consumable, so a change that arrives before sign-in is buffered and applied
        // once the user action logic exists.
        await AddConsumableAsync(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
    }

    public async Task AbortPendingUserActionsAsync(Type type)
    {
        if (_userActionLifeCycleLogic is not null)
        {
            await _userActionLifeCycleLogic.RemoveRequestsAsync(type).ConfigureAwait(false);
        }
        // else we haven't been authenticated yet, and asked for config as first step, so nothing to abort
    }

    /// <summary>
    /// Reads the sites logic directly, so this is valid only while it exists.
    /// </summary>
    public ConnectedSitesStatus GetConnectedSites() => _sitesLogic.GetConnectedSites();

    /// <summary>
    ///     Evaluates if user has been inactive for too long.
    /// </summary>
    /// <param name="userSecondsIdle">Seconds user has been inactive.</param>
    /// <param name="currentTime">Current time.</param>
    public async Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime)
    {
        // Suspended sessions are still checked even though they report disconnected. The property
        // pattern also matches null, so missing authentication data returns here as well.
        if ((ConnectionStatus.IsDisconnected() && !IsSuspended) ||
            _tokenProvider.AuthenticationData is not { InactivityTimeoutMinutes: > 0 })
        {
            // not logged in or inactivity timeout disabled, nothing to do
            return;
        }

        // The timeout is configured in minutes. For example, 15 minutes gives 900 seconds, so 901
        // idle seconds signs the user out.
        var maxIdleTime = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;
        if (userSecondsIdle > maxIdleTime)
        {
            Log.Info(
                $"Signing out profile {Profile.Name} after user being inactive for {userSecondsIdle} seconds.");
            await IdleTimeoutLogoutAsync(currentTime);
            return;
        }

        // The network check reuses the same limit as user inactivity, but only when the controller
        // enables it.
        if (!_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
        {
            return;
        }

        double networkIdle;
        lock (_networkActivityLock)
        {
            //time inactive for network traffic
            networkIdle = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
        }

        if (networkIdle > maxIdleTime)
        {
            Log.Info(
                $"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
                $"for {networkIdle:F0} seconds.");
            await IdleTimeoutLogoutAsync(currentTime);
        }
    }

    /// <summary>
    ///     Queues a logout of this session.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
    {
        Log.Debug($"Logout request with '{removeCredentials}'");
        _removeCredentialsOnLogout = removeCredentials;
        _logoutErrorMessage = errorMessage;
        // Only records the request. The switch to DisconnectingState happens at the start of the
        // next ProcessAsync through UpdateToQueuedStateAsync.
        _queuedState = new DisconnectingState(this);
    }

    /// <summary>
    ///     Checks controller reachability.
    /// </summary>
    public async Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
    {
        // Returns true when the controller answers, false when it fails or the wait is cancelled,
        // and null when DNS also fails, which points to a local network problem. The controller
        // calls are synchronous, so they run on a pool thread.
        try
        {
            await Task.Run(() =>
            {
                // An initialized controller only needs a lightweight identity provider lookup.
                // Otherwise a full initialization is attempted and its outputs are discarded.
                if (_controllerLoginApi.IsControllerInitialized())
                {
                    _controllerApi.FetchIdentityProviderByName(_loginData.IdentityProvider.Name);
                }
                else
                {
                    _controllerLoginApi.InitializeController(_loginData.ControllerUrl, Profile.CaFingerprint,
                        _loginData.IdentityProvider.Name, null, out _, out _, out _);
                }
            }, cancellationToken);
        }
        catch (Exception)
        {
            // A failed DNS check means other profiles would probably fail too, so null tells the
            // caller not to move on yet.
            if (!await _controllerLoginApi.IsDnsResponsive())
            {
                Log.Info("Looks like a local network problem, will not try other profiles yet.");
                return null;
            }
            // Marks this profile unavailable now and releases the controller API state before
            // reporting false.
            UnavailableAt = DateTimeOffset.UtcNow;
            _controllerApi.CleanUp();
            return false;
        }

        // The token may be cancelled after the work finished, and a cancelled check counts as
        // unreachable.
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        return true;
    }

    private async Task HandleForceProfileSettingsAsync(ProfileSettingsContract profileSettings)
    {
        // Settings pushed by the controller are always applied with force set to true, unlike
        // token-carried settings, whose force flag depends on the client type.
        await _statusProvider
            .NotifyOnProfileConfigurationsUpdatedAsync(profileSettings, ConfiguringCollectiveIdentifier, true)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns whether a refresh happened. That happens only when the session is a fallback and the
    /// setup logic wants to retry on token renewal; unavailable marks for the profile group are
    /// cleared first.
    /// </summary>
    private bool HandleRefreshSelectedProfile()
    {
        if (!_statusProvider.IsSessionFallback() ||
            !_statusProvider.SetupLogic.ShouldTryReconnectOnTokenRenewal())
        {
            return false;
        }
        _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        _statusProvider.SetupLogic.RefreshSelectedProfile();
        return true;
    }

    private void UpdateAvailableSites()
    {
        // Each site is updated in place from its entitlement token before the list is handed to
        // the session details. A null list skips the loop but is still passed on.
        var sites = _sitesLogic.GetSites();
        sites?.ForEach(UpdateSiteDetails);
        SessionDetailsHandler.UpdateSites(sites);
        return;
        
        void UpdateSiteDetails(Site site)
        {
            var entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);
            site.Description = entitlementToken?.SiteInfo?.Description;
            // Without a token, the description becomes null and the count becomes 0.
            site.EntitlementCount = entitlementToken?.SiteEntitlements.Entitlements.Count ?? 0;
        }
    }

    /// <summary>
    /// Clears the tokens and unpauses the platform tools. Stored credentials are removed separately
    /// by ClearLoginSettings.
    /// </summary>
    private void Logout()
    {
        Log.Info("Logging out from gateways and cleaning up.");
        _tokenProvider.CleanUp();
        _platformTools.Pause = false;
        Log.Info("Logout done.");
    }

    /// <summary>
    /// Removes the client certificate for this controller, the stored credentials for the current
    /// profile, and the OIDC refresh token for the identity provider.
    /// </summary>
    private void ClearLoginSettings()
    {
        Log.Info("Removing VPN certificate.");
        _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);
        Log.Info("Removing credentials.");
        _secureStorage.RemoveCredentials(_settingsManager.Profile);
        Log.Info("Removing OIDC refresh token.");
        _secureStorage.RemoveOidcRefreshToken(_loginData.IdentityProvider.Name);
    }

    private void HandleDeviceClaimsNeedUpdate()
    {
        _controllerLogic?.ForceDeviceClaimUpdate();
        // Marking the entitlement tokens expired makes the token provider treat them as unusable
        // until they are renewed.
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
    }

    /// <summary>
    ///     Handles network suspended event.
    /// </summary>
    private async Task HandleNetworkSuspendAsync()
    {
        await SuspendAsync(true).ConfigureAwait(false);
    }

    /// <summary>
    ///     Handles network resume event.
    /// </summary>
    private void HandleNetworkResume()
    {
        Resume();
    }

    /// <summary>
    ///     Handle event when the IP address changes
    /// </summary>
    private void HandleIpAddressChange()
    {
        // Unlike HandleDeviceClaimsNeedUpdate, this marks the tokens only as expiring and calls
        // the controller logic without a null check.
        _controllerLogic.ResetRetryTimer();

        _controllerLogic.ForceDeviceClaimUpdate();

        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
    }


    /// <summary>
    ///     Handle client auto-update state change event
    /// </summary>
    private Task HandleUpdateStateChangedAsync(UpdateClientResult updateResult)
    {
        // Copies the update result into the shared app settings and pushes the state. Nothing is
        // awaited, so a completed task is returned.
        UpdateClientData updateClientData = _statusProvider.AppSettings.UpdateClientData;
        updateClientData.UpdateLink = updateResult.UpdateLink;
        updateClientData.IsUpgradableGnomeSoftware = updateResult.IsUpgradableGnomeSoftware;
        updateClientData.IsDownloading = updateResult.State == UpdateClientState.Downloading;
        updateClientData.HasError = updateResult.State == UpdateClientState.Error;
        _statusProvider.SendCurrentState();

        return Task.CompletedTask;
    }

    private async Task AddConsumableAsync(IConsumable updateConsumable)
    {
        // No user action logic means there is no connected session yet. The consumable waits in
        // the login data until PrepareStateAsync hands it over.
        if (_userActionLifeCycleLogic == null)
        {
            _loginData.Consumables.Add(updateConsumable);
        }
        else
        {
            await _userActionLifeCycleLogic.ConsumeAsync(updateConsumable);
        }
    }

    /// <summary>
    /// A cancel that comes before the automatic sign-in has begun keeps it from beginning.
    /// </summary>
    private Task HandleAutoLoginCancelledAsync()
    {
        _statusProvider.ShouldAutoLogin = false;
        return Task.CompletedTask;
    }

    private async Task HandleAppShortcutLaunchedAsync(string uri, string source, bool succeeded)
    {
        // Only failed launches produce a notice. Successful launches need no action here.
        if (!succeeded)
        {
            await AddConsumableAsync(new UnsupportedShortcutConsumable(source)).ConfigureAwait(false);
        }
    }

    /// <summary>
    ///     Called when session details has been updated
    /// </summary>
    private void HandleSessionDetailsUpdated()
    {
        _statusProvider.SendCurrentState();
    }

    /// <summary>
    ///     Called when site unreachable is updated
    /// </summary>
    private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        _sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
    }

    /// <summary>
    ///     Called when tunnel driver determines idle state
    /// </summary>
    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        lock (_networkActivityLock)
        {
            // The driver reports how long traffic has been idle, which is turned into a timestamp.
            // For example, 30 idle seconds sets the last activity to now minus 30 s.
            _lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
        }
    }

    /// <summary>
    ///     Logout due to idle timeout and suspend the vpn profile.
    /// </summary>
    private async Task IdleTimeoutLogoutAsync(Time currentTime)
    {
        // Credentials are kept only when the identity provider supports remember-me and has it
        // enabled. Any other provider has its credentials removed.
        var rememberMe = (Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;
        Logout(!rememberMe,
            new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle"), ErrorCode.None));
        // Runs ProcessAsync at once, so the queued DisconnectingState is applied in this call
        // rather than on a later tick.
        if (IsSuspended)
        {
            await ProcessAsync(currentTime);
        }
    }

    private async Task HandleEntitlementTokenUpdatedAsync(
        AuthorizationData authorizationData)
    {
        // New entitlements reset the device network timeout before any settings are applied.
        _deviceNetworkLogic?.ResetTimeout();
        switch (_clientType)
        {
            // These client types never apply profile settings. Admin-controlled settings are only
            // logged.
            case ClientType.Web or ClientType.Connector or ClientType.Sso:
                if (authorizationData.ProfileSettings is not null &&
                    authorizationData.ProfileSettings.ControlledByAdmin)
                {
                    Log.Info(
                        $"Client type doesn't support profile configuration. Disregarding.");
                }
                break;
            default:
                var p = authorizationData.ProfileSettings;
                // The configuration is forced when the controller requests it or, whatever the
                // settings say, when the client is headless.
                var forceProfileConfiguration = (p is not null && p.Force) ||
                                                _clientType == ClientType.Headless;
                await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(
                        authorizationData.ProfileSettings,
                        ConfiguringCollectiveIdentifier,
                        forceProfileConfiguration);
                break;
        }

        // Read from the token provider's current authorization data, not from the parameter. Each
        // setter pushes the state, so the UI gets two updates here.
        ClientSettings = _tokenProvider.AuthorizationData.ClientSettings;
        HelpUrl = _tokenProvider.AuthorizationData.HelpUrl;
        _settingsManager.UiControllerSettings =
            UiControllerSettingsContract.FromControllerSettings(ClientSettings);

        // A service does not apply the keep-signed-in, SAML auto sign-in or auto-start policies.
        // Uninitialized toggles leave the local settings alone.
        if (_clientSettings is not null && !_settingsManager.IsService)
        {
            if (_clientSettings.KeepMeSignedIn == Toggle.Disabled)
            {
                Log.Info(
                    $"Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
                _secureStorage.RemoveCredentials(_settingsManager.Profile);
            }

            if (_clientSettings.SamlAutoSignIn != Toggle.Uninitialized)
            {
                _statusProvider.SetAutoSaml(
                    _clientSettings.SamlAutoSignIn == Toggle.Enabled);
            }

            if (_clientSettings.AutoStart != Toggle.Uninitialized)
            {
                _statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
            }
        }

        Log.Trace($"Client auto-update URL '{authorizationData.ClientUpdateUrl}'");
        // An empty or null URL means no update is offered, so the checks below are skipped.
        if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
        {
            // nothing to do
            return;
        }

        if (_disposing)
        {
            Log.Debug("Skipping auto-update because disposing");
            return;
        }

        Log.Debug($"Found client update URL '{authorizationData.ClientUpdateUrl}'");
        // A false result is only logged. The session continues on the current version.
        if (!await _versionUpdateLogic
                .TriggerVersionUpdateAsync(authorizationData.ClientUpdateUrl,
                    authorizationData.ForceClientUpdate).ConfigureAwait(false))
        {
            Log.Warn("Failed to trigger client version update.");
        }
    }

    public void HandleConnectionStatusChanged()
    {
        _statusProvider.SendCurrentState();
    }

    private async Task<bool> HandleOnCollectiveFailoverTriggeredAsync()
    {
        // Failover moves to another profile in a group, so without a group false is returned at
        // once.
        if (!_statusProvider.IsProfileGroup)
        {
            // cannot fail over when profile group not configured
            return false;
        }
        
        Log.Info($"Collective failover triggered.");
        var unavailableAt = _statusProvider.GetFirstUnavailableAtInGroup();
        // The two instants are compared directly, so mixing local and UTC offsets does not skew
        // the result. For example, a group first unavailable 30 s ago gives 0.5 minutes, which is
        // under 1, so failover waits.
        var minutesUnavailableInGroup = (DateTimeOffset.Now - unavailableAt).TotalMinutes;
        var delayRetryForGroupMinutes = 1;

        if (minutesUnavailableInGroup < delayRetryForGroupMinutes)
        {
            Log.Warn(
                $"All profiles are unavailable. Waiting until next retry.");
            return false;
        }
        
        // If DNS fails too, the outage is treated as local and this profile is not marked
        // unavailable.
        if (!await _controllerLoginApi.IsDnsResponsive().ConfigureAwait(false))
        {
            Log.Info("Looks like a local network problem, skipping failover.");
            return false;
        }

        // Marks this profile unavailable, enables auto-login and flags the pending failover before
        // refreshing, so the newly selected profile signs in on its own.
        UnavailableAt = DateTimeOffset.UtcNow;
        _statusProvider.ShouldAutoLogin = true;
        _statusProvider.MarkCollectiveFailoverPending();
        _statusProvider.SetupLogic.RefreshSelectedProfile();
        return true;
    }
    
    public async Task ProcessAsync(Time currentTime)
    {
        // Applying a queued logout first means a request made since the last tick is acted on
        // before the old state does any more work.
        await UpdateToQueuedStateAsync();
        try
        {
            await _internalState.ProcessAsync(currentTime);
        }
        catch (InvalidOperationException e)
        {
            // The exception is logged and not rethrown, and the controller and login logic are
            // disposed. The session keeps running on later ticks.
            Log.Warn($"InvalidOperationException in Session Process: {e.Message}");
            if (_controllerLogic is not null)
            {
                await _controllerLogic.DisposeAsync().ConfigureAwait(false);
            }

            if (_loginLogic is not null)
            {
                await _loginLogic.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    ///     Returns true if the state is "Status code: invalid or not supported license" or contains invalid account its called
    ///     License Expired atm. This will be renamed.
    /// </summary>
    public bool IsLicenseExpiredErrorMessage()
    {
        // True only when the first pending login action carries an error with code 402. It is
        // false when there are no pending actions, no login action or no message.
        ErrorMessage message = this._statusProvider.GetPendingConsumerActions()?.FindFirstLoginAction()?.ErrorMessage;
        return message?.Code == 402;
    }

    /// <summary>
    ///     Clears login error message
    /// </summary>
    public void ClearLoginErrorMessage()
    {
        _statusProvider.GetPendingConsumerActions()?.FindFirstLoginAction()?.RemoveErrorMessage();
    }

    /// <summary>
    ///     Handles sub logic process when it is connected or when it determine that it should.
    /// </summary>
    internal async Task ProcessSubLogicAsync(Time currentTime)
    {
        // When the platform says the client should not run, nothing is processed, not even network
        // detection.
        if (!_platformTools.ShouldIBeRunning)
        {
            // nothing to do
            return;
        }

        // first process network activity since it is necessary
        await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        // Only the device network logic runs while suspended, which lets it raise the resume
        // event.
        if (IsSuspended)
        {
            // nothing else to do
            return;
        }
        //process users action and controller activity
        await _userActionLifeCycleLogic.ProcessAsync();
        await _controllerLogic.ProcessAsync(currentTime);
        ProcessVpnDriver(currentTime);
        //get site changes and update
        var sitesChanged = _siteStatusProvider.GetSitesOnChange(out var sites);
        await _sitesLogic.SynchronizeSitesAsync(sites, sitesChanged, currentTime).ConfigureAwait(false);
        await _clientAppLogic.ProcessAsync();
        UpdateAvailableSites();
    }

    private void ProcessVpnDriver(Time currentTime)
    {
        try
        {
            // An incompatible driver is only logged. A malfunction queues a logout that keeps the
            // credentials and shows the driver's message.
            _vpnDriverLogic.Process(currentTime);
        }
        catch (ApiVersionIncompatibleException ex)
        {
            Log.Error($"Incompatible TUN driver detected. Details: {ex.Message}");
        }
        catch (VpnDriverMalfunctionException ex)
        {
            Log.Error($"Error in TUN driver. Error: {ex.Message}");
            Logout(false, new ErrorMessage(ex.Message, ErrorCode.None));
        }
    }

    /// <summary>
    ///     Initializes login logic.
    /// </summary>
    internal async Task ProcessLoggingInAsync(Time currentTime)
    {
        // The login logic gets the message and credential flag from the last logout. It returns
        // true only once the sign-in has completed.
        var hasLoggedIn = await _loginLogic
            .ProcessAsync(_logoutErrorMessage, _removeCredentialsOnLogout, currentTime);
        // Cleared after one pass, so the logout message reaches the login logic only once.
        _logoutErrorMessage = null;
        if (!hasLoggedIn)
        {
            //nothing to do, login logic will take care of login state
            return;
        }

        Log.Debug("Login finished.");
        // Moves to LoggedInState with the configured connecting timeout. The network, driver and
        // sub-logic are then processed in this same tick instead of waiting for the next one.
        await UpdateInternalStateAsync(
            new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout));

        // Checked for null because the transition above may not have been accepted.
        if (_deviceNetworkLogic is not null)
        {
            await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        ProcessVpnDriver(currentTime);
        await ProcessSubLogicAsync(currentTime);
    }

    /// <summary>
    ///     process the disconnecting state.
    /// </summary>
    internal async Task ProcessDisconnectingAsync()
    {
        Log.Info("Disconnecting.");
        // The stored login data is wiped only when the logout asked for it: certificate,
        // credentials, refresh token, cookies, remember-me and any certificate pin.
        if (_removeCredentialsOnLogout)
        {
            ClearLoginSettings();
            _platformTools.ClearCookies();
            _statusProvider.AppSettings.Setup.ClearRememberMe();
            if (Profile.IdentityProvider is IdentityProviders.CertificateProvider certProvider)
            {
                certProvider.SecureCertificate.RemoveCertificatePin();
            }
        }

        Logout();
        // Carries the keep-signed-in policy into the next login. It is null when no controller
        // settings were received.
        _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;
        await ActionCenter.CleanUpAsync().ConfigureAwait(false);
        SessionDetailsHandler.CleanUp();
        _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();
        // The session returns to LoggingInState, not IdleState, so a new sign-in can start on the
        // next tick.
        await UpdateInternalStateAsync(new LoggingInState(this));
        // The login logic reads this flag through the delegate given in PrepareStateAsync.
        // Clearing it after the transition still stops the next login from starting automatically.
        _statusProvider.ShouldAutoLogin = false;
        _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        _statusProvider.SetupLogic.RefreshSelectedProfile();
        Log.Debug($"Disconnect complete, internal state '{_internalState}'");
    }

    /// <summary>
    ///     Prepares internal state logics.
    /// </summary>
    public async Task PrepareStateAsync(IInternalState internalState)
    {
        Log.Debug($"Prepare state '{internalState.PrintClassName()}'");
        switch (internalState)
        {
            case LoggingInState:
                // The delegate reads ShouldAutoLogin each time it is called, so later changes such
                // as a failover or a cancel are seen. SSO clients get their own login mode.
                _loginLogic = _loginLogicFactory.Create(_loginData,
                    () => _statusProvider!.ShouldAutoLogin,
                    _clientType == ClientType.Sso);
                break;
            case LoggedInState:
                // Built in dependency order: the site status provider feeds the device network and
                // VPN driver, the user action logic feeds the sites logic, and both feed the
                // client apps and the controller logic.
                _siteStatusProvider = _connectedLogicFactory.CreateSiteStatusProvider(_loginData);
                _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
                _deviceNetworkLogic.Initialize();
                _deviceNetworkLogic.OnSuspendAsync += HandleNetworkSuspendAsync;
                _deviceNetworkLogic.OnResume += HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;
                _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
                _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;
                lock (_networkActivityLock)
                {
                    // Network idle time starts from sign-in, so traffic silence from an earlier
                    // session cannot trigger the timeout.
                    _lastNetworkActivity = DateTimeOffset.UtcNow;
                }

                _userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
                // Updates buffered before sign-in are handed over as soon as the user action logic
                // exists; a message of the day the user confirmed for its controller is not shown again.
                _loginData.Consumables.RemoveAll(consumable => consumable is MotdConsumable motd
                    && _settingsManager.IsMessageOfTheDayConfirmed(motd.ControllerHost, motd.MessageOfTheDay));
                // Buffered consumables are delivered once and then cleared, so none is consumed
                // twice.
                await _userActionLifeCycleLogic.ConsumeAsync(_loginData.Consumables);
                _loginData.Consumables.Clear();
                _sitesLogic = _connectedLogicFactory.CreateSitesLogic(_tokenProvider, _userActionLifeCycleLogic,
                    _siteStatusProvider);
                _sitesLogic.OnAllSitesUnavailableAsync += HandleOnCollectiveFailoverTriggeredAsync;
                _clientAppLogic = _connectedLogicFactory.CreateClientAppLogic(_tokenProvider, _sitesLogic,
                    _userActionLifeCycleLogic);
                // Client apps parse the site entitlements already in the token when they are
                // created, rather than waiting for the next token update.
                _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData.SiteEntitlements);
                _controllerLogic =
                    _connectedLogicFactory.CreateControllerLogic(_loginData, _userActionLifeCycleLogic,
                        _siteStatusProvider);
                _controllerLogic.OnLogout += Logout;
                _controllerLogic.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
                _controllerLogic.OnRefreshSelectedProfile += HandleRefreshSelectedProfile;
                // Loads the site configuration last, once every consumer of the site status
                // provider exists.
                _siteStatusProvider.UpdateSiteConfig();
                break;
        }
    }

    /// <summary>
    ///     Discards internal state logics.
    /// </summary>
    public async Task DiscardStateAsync(IInternalState internalState)
    {
        // Teardown is staged. Leaving LoggingInState only drops the login logic reference. Leaving
        // LoggedInState disposes the controller and user action logics. The network, driver, site
        // provider, sites and client apps live until DisconnectingState is discarded.
        Log.Debug($"Discard state '{internalState.PrintClassName()}'");
        switch (internalState)
        {
            case LoggingInState:
                _loginLogic = null;
                break;
            case LoggedInState:
                _controllerLogic.OnLogout -= Logout;
                _controllerLogic.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                _controllerLogic.OnRefreshSelectedProfile -= HandleRefreshSelectedProfile;
                if (_controllerLogic is not null)
                {
                    await _controllerLogic.DisposeAsync().ConfigureAwait(false);
                }

                _controllerLogic = null;
                await _userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
                _userActionLifeCycleLogic = null;
                _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
                break;
            case DisconnectingState:
                _deviceNetworkLogic.OnSuspendAsync -= HandleNetworkSuspendAsync;
                _deviceNetworkLogic.OnResume -= HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
                _deviceNetworkLogic.Dispose();
                _deviceNetworkLogic = null;

                // After this point IsSuspended reads false and Status cannot be evaluated until a
                // new LoggedInState is prepared.
                _vpnDriverLogic.Dispose();
                _vpnDriverLogic = null;
                _siteStatusProvider.Dispose();
                _siteStatusProvider = null;
                _sitesLogic.OnAllSitesUnavailableAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                await _sitesLogic.DisposeAsync().ConfigureAwait(false);
                _sitesLogic = null;
                _clientAppLogic.Dispose();
                _clientAppLogic = null;
                break;
        }
    }
    
    public void LogExtraInfo(string systemTempDir)
    {
        // Writes the session's entitlements as indented JSON to entitlements.json in the given
        // folder, replacing any earlier file, and then lets the driver log its own details if it
        // exists.
        var entitlements = SessionDetailsHandler.GetEntitlementsContracts().ToJson(Serializer.IndentedJson);
        File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json"), entitlements);
        _vpnDriverLogic?.LogExtraInfo();
    }

    private async Task UpdateToQueuedStateAsync()
    {
        if (_queuedState == null)
        {
            // nothing to do
            return;
        }
        Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
        // The queued state is cleared whether or not the transition is accepted, so a rejected
        // logout is not retried.
        await UpdateInternalStateAsync(_queuedState);
        _queuedState = null;
    }

    private async Task UpdateInternalStateAsync(SessionLogicState newState)
    {
        // The current state decides whether the move is allowed. A rejected move leaves both the
        // state and the logs unchanged.
        if (!await _internalState.DoTransitionAsync(newState))
        {
            // no state transition to do
            return;
        }

        Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");
        _internalState = newState;
    }
}
