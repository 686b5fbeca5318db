using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Extensions;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic;

/// <summary>
///     Stores Session components.
/// </summary>
public class SessionCollectionLogic : IAsyncDisposable
{
      #region Public and private variables

      private readonly SessionLogicFactory _sessionLogicFactory;
      private readonly SessionCollection _sessionCollection;
      private readonly IClientIdleLogic _clientIdleLogic;

      /// <summary>
      /// Non-null only while ProcessSwitchSessionAsync is selecting a session.
      /// AbortProfileSelection cancels it, and ProfileSelectionOngoing reads it.
      /// </summary>
      private CancellationTokenSource? _profileSelectionCts;
      /// <summary>
      /// Set by MarkFailoverPending and cleared at the end of every switch, so it applies only to
      /// the next switch, even if that switch is cancelled or keeps the same profile.
      /// </summary>
      private bool _failoverPending;
      /// <summary>
      /// Stays true until ClearFailoverJustCompleted is called; nothing in this class clears it
      /// otherwise.
      /// </summary>
      private bool _failoverJustCompleted;

      #endregion


      #region Constructor

      /// <summary>
      ///     Initializes a new instance of the <see cref="SessionCollectionLogic" /> class.
      /// </summary>
      /// <param name="sessionLogicFactory">Session logic factory.</param>
      /// <param name="sessionCollection">Session collection class.</param>
      /// <param name="idleLogic">Client idle logic.</param>
      public SessionCollectionLogic(SessionLogicFactory sessionLogicFactory, SessionCollection sessionCollection, IClientIdleLogic idleLogic)
      {
            _sessionLogicFactory = sessionLogicFactory;
            _sessionCollection = sessionCollection;
            _clientIdleLogic = idleLogic;
      }

      #endregion

      #region Events

      /// <summary>
      ///     Indicates that the current state should be sent to Ui.
      /// </summary>
      public event System.Action? OnSendCurrentState;

      /// <summary>
      /// Indicates that the profile switch is complete.
      /// </summary>
      public event FinishProfileSwitchDelegate? OnFinishProfileSwitch;

      /// <summary>
      /// Indicates that a profile has been selected.
      /// </summary>
      public event Action<string>? OnProfileSelected;

      #endregion

      #region Public properties

      private List<ISessionLogic> SessionLogics => _sessionCollection.SessionLogics;

      /// <summary>
      ///     Gets selected profile.
      /// </summary>
      private ISessionLogic? CurrentSessionLogic
      {
            get => _sessionCollection.CurrentSessionLogic;
            set => _sessionCollection.CurrentSessionLogic = value;
      }

      /// <summary>
      /// Call once after a failover site switch so the next CurrentSessionLogic set is treated
      /// as a failover rather than a user-initiated profile switch.
      /// </summary>
      public void MarkFailoverPending() => _failoverPending = true;

      /// <summary>
      /// True for one event loop cycle immediately after a failover-triggered profile switch completes.
      /// </summary>
      public bool FailoverJustCompleted => _failoverJustCompleted;

      /// <summary>
      /// Clears the failover-just-completed flag. Call after IClientStateManager has detected it.
      /// </summary>
      public void ClearFailoverJustCompleted() => _failoverJustCompleted = false;

      /// <summary>
      ///     Aborts the ongoing profile selection propagating cancellation through all active sessions.
      /// </summary>
      public void AbortProfileSelection() => _profileSelectionCts?.Cancel();

      /// <summary>
      /// Checks whether profile selection is in progress.
      /// </summary>
      public bool ProfileSelectionOngoing => _profileSelectionCts?.IsCancellationRequested == false
            || _sessionCollection.HasQueuedSessionSelections();

      #endregion

      #region Public methods

      /// <summary>
      /// Checks whether the current session logic is the fallback one based on its <see cref="ISessionLogic.Profile"/> weight.
      /// </summary>
      /// <returns><see langword="true"/> if the current session logic is the fallback one; otherwise, <see langword="false"/>.</returns>
      public bool IsFallbackSession()
      {
            // Only an explicit weight of 0 marks the fallback session. A missing session, profile,
            // grouping or weight means "not fallback".
            uint? weight = CurrentSessionLogic?.Profile?.Grouping?.Weight;
            return weight.HasValue && weight.Value == 0;
      }

      /// <summary>
      /// Gets the smallest <see cref="ISessionLogic.UnavailableAt"/> of all sessions with the same <see cref="ISessionLogic.Profile"/> group.
      /// </summary>
      public DateTimeOffset GetFirstUnavailableAtInGroup()
      {
            // Assumes a current session with a profile; a null current session throws here.
            Profile profile = CurrentSessionLogic!.Profile!;
            if (!_sessionCollection.TryGetSessionLogics(profile, out List<ISessionLogic>? sessionLogics))
            {
                  // MinValue when the group is unknown, so it compares as earlier than any real
                  // timestamp.
                  return DateTimeOffset.MinValue;
            }

            return sessionLogics.Min(s => s.UnavailableAt);
      }

      /// <summary>
      ///     Processes creates, removes and switching of Session Components based on queue.
      /// </summary>
      public async Task<bool> ProcessAsync(Time currentTime)
      {
            // Order matters. Removals run first because RemoveSessionAsync can queue a selection,
            // which the selection loop below then handles in the same pass. Additions run before
            // selections so that a selection finds sessions created in this pass.
            while (_sessionCollection.TryDequeueSessionRemoval(out ISessionLogic? sessionLogic))
            {
                  await RemoveSessionAsync(sessionLogic).ConfigureAwait(false);
            }

            while (_sessionCollection.TryDequeueSessionAddition(out Profile? profile))
            {
                  await CreateSessionLogicAsync(profile);
            }

            while (_sessionCollection.TryDequeueSessionSelection(out Profile? profile))
            {
                  await ProcessSwitchSessionAsync(currentTime, profile);
            }

            // This case should not occur and assumed to be a mitigation against a bug.
            // So there will be no entries in the queue but CurrentSessionLogic will be null.
            // Select the highest prioritized profile in this case.
            if (CurrentSessionLogic == null)
            {
                  // With no argument, picks the highest prioritized profile overall. Null means no
                  // profiles exist, and the method then returns false.
                  Profile? profile = _sessionCollection.GetFirstPrioritizedProfile();
                  if (profile != null)
                  {
                        Log.Info("No current session logic, selecting the highest prioritized profile.");

                        await ProcessSwitchSessionAsync(currentTime, profile);
                  }
            }

            // Return failure if there is no session created.
            if (CurrentSessionLogic == null)
            {
                  return false;
            }

            // Idle logic sees every session, but only the current session is processed each cycle.
            await _clientIdleLogic.ProcessAsync(currentTime, SessionLogics);
            await CurrentSessionLogic.ProcessAsync(currentTime);

            return true;
      }

      /// <summary>
      ///     Switches the session logic to target profile. Create session if not exists.
      /// </summary>
      /// <param name="profile">The profile to switch to.</param>
      /// <param name="currentTime">The current time.</param>
      private async Task ProcessSwitchSessionAsync(Time currentTime, Profile profile)
      {
            Log.Info("Switching to " + profile.ToLogString());

            // A fresh token source for each switch, so an abort only affects the switch in
            // progress.
            _profileSelectionCts = new CancellationTokenSource();

            // When profile selection is started, let us send the current state to UI, so it can start a timer if needed.
            OnSendCurrentState?.Invoke();

            // Captured before selection to tell whether the switch actually changed the profile.
            ISessionLogic? lastSessionLogic = CurrentSessionLogic;

            // Only a logged-in session is suspended. Otherwise the previous session keeps its
            // state until the resume step below.
            if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() == true)
            {
                  Log.Info("Suspending the previous " + CurrentSessionLogic.Profile!.ToLogString());
                  // Ask previous session logic to suspend while we process new one.
                  await CurrentSessionLogic.SuspendAsync();
                  // The current SessionLogic gets to process the SessionLogout event here, so it can send its state to the UI after completing the action
                  await CurrentSessionLogic.ProcessAsync(currentTime);
            }

            // If the profile has no sessions yet, one is created, so the list is never empty here.
            List<ISessionLogic> sessionLogics = await FindOrCreateSessionLogicsAsync(profile);

            try
            {
                  // Cancelled by AbortProfileSelection. On cancellation CurrentSessionLogic keeps
                  // its previous value.
                  CurrentSessionLogic = await sessionLogics.SelectSessionLogicAsync(currentTime.ToDateTimeOffset(), _profileSelectionCts.Token);
            }
            catch (OperationCanceledException)
            {
                  Log.Info("Profile selection was aborted by user. Keeping the previous profile.");

                  if (CurrentSessionLogic == null)
                  {
                        Log.Info("No previous profile. Selecting profile in group.");

                        // Falls back to a weighted random pick within the group so that a
                        // cancelled first selection still leaves a current session.
                        CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random());
                  }

                  CurrentSessionLogic?.ActionCenter?.ResetLoginActionProcessing();
            }
            finally
            {
                  // Disposed and cleared on every exit path, so ProfileSelectionOngoing then
                  // depends only on queued selections.
                  _profileSelectionCts.Dispose();
                  _profileSelectionCts = null;

                  if (CurrentSessionLogic?.Profile?.ExtractedId is { } extractedId)
                  {
                        OnProfileSelected?.Invoke(extractedId);
                  }

                  // Treat as failover only when a failover-triggered switch actually changes the active profile.
                  // UI-triggered switches use EnqueueSessionSelection and never set _failoverPending.
                  bool failoverProfileChanged = CurrentSessionLogic?.Profile?.ExtractedId != lastSessionLogic?.Profile?.ExtractedId;

                  // Don't clear license-expired error arriving from the controller's LoginResponse.
                  if (failoverProfileChanged && CurrentSessionLogic?.IsLicenseExpiredErrorMessage() == false)
                  {
                        // Runs only when the profile changed and a current session exists. The ==
                        // false check also skips a null session.
                        CurrentSessionLogic?.ClearLoginErrorMessage();
                  }

                  // Record that a failover completed so IClientStateManager can write
                  // a FailoverSessionCleanedUp log entry to the last (old) session.
                  if (_failoverPending && failoverProfileChanged && CurrentSessionLogic != null)
                  {
                        // Also requires a real profile change, so a failover that lands on the
                        // same profile does not report completion.
                        _failoverJustCompleted = true;
                        // The old session is no longer current, so its pending login action
                        // processing is reset.
                        lastSessionLogic?.ActionCenter?.ResetLoginActionProcessing();
                  }

                  // Cleared unconditionally, even when selection was cancelled or the profile did
                  // not change.
                  _failoverPending = false;

                  CurrentSessionLogic?.ResetAllSitesDownTimeStamp();
                  OnFinishProfileSwitch?.Invoke();
                  OnSendCurrentState?.Invoke();
            }

            // Make sure only one SessionLogic is running at a time.
            if (CurrentSessionLogic?.IsSuspended == true)
            {
                  Log.Info("Resuming " + CurrentSessionLogic.Profile!.ToLogString() + ".");
                  // Runs after the finally block, so the switch events fire before the newly
                  // selected session resumes.
                  CurrentSessionLogic.Resume();
            }

            Log.Info("Switched to " + (CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]") + ".");
      }

      /// <summary>
      ///     Finds the session logics for the provided profile. Create session if not exists.
      /// </summary>
      private async Task<List<ISessionLogic>> FindOrCreateSessionLogicsAsync(Profile profile)
      {
            if (!_sessionCollection.TryGetSessionLogics(profile, out List<ISessionLogic>? list))
            {
                  // CreateSessionLogicAsync also adds the new session to the collection, so the
                  // next lookup finds it.
                  list = [await CreateSessionLogicAsync(profile)];
            }

            return list;
      }

      /// <summary>
      ///     Adds the session logic to list if it doesn't already exist.
      /// </summary>
      /// <param name="sessionLogic">The session logic to add.</param>
      private void AddSessionLogic(ISessionLogic sessionLogic)
      {
            // Do not add if session already exists.
            if (_sessionCollection.TryGetSessionLogic(sessionLogic.Profile!, out _))
            {
                  // Duplicates are detected by profile, not by instance.
                  return;
            }

            SessionLogics.Add(sessionLogic);
      }

      /// <summary>
      ///     Creates new SessionLogic from given profile.
      /// </summary>
      /// <param name="profile">Profile to be logged in.</param>
      /// <returns>Returns created Session.</returns>
      private async Task<ISessionLogic> CreateSessionLogicAsync(Profile profile)
      {
            // Do not create the same session if exists.
            if (_sessionCollection.TryGetSessionLogic(profile, out ISessionLogic? existingSessionLogic))
            {
                  Log.Warn($"Session for {profile.ToLogString()} already exists ");

                  // The existing instance is returned, so callers always get the session that
                  // lives in the collection.
                  return existingSessionLogic;
            }

            Log.Info("Creating session for " + profile.ToLogString() + ".");

            var sessionLogic = await _sessionLogicFactory.CreateAsync(profile);
            AddSessionLogic(sessionLogic);

            return sessionLogic;
      }

      /// <summary>
      ///     Disposes the session logic and removes it from list.
      /// </summary>
      /// <param name="session">Session be removed.</param>
      private async Task RemoveSessionAsync(ISessionLogic session)
      {
            Log.Info($"Removing session {session.Profile.ToLogString()}.");

            // A session not in the list is neither disposed nor reported to the UI.
            if (!SessionLogics.Remove(session))
            {
                  Log.Info("Could not find the session.");

                  return;
            }

            // in case current session (being removed) was failed over to another profile in the same group and
            // this is the original instance we need to clear connection state and schedule selection another instance in same group.
            if (session == CurrentSessionLogic)
            {
                  CurrentSessionLogic = null;
                  // Detached before disposal so nothing processes a disposed session. The
                  // replacement is selected from the same group by the selection loop in
                  // ProcessAsync. The ! assumes such a profile exists.
                  _sessionCollection.QueueSessionSelection(_sessionCollection.GetFirstPrioritizedProfile(session.Profile)!);
            }

            await session.DisposeAsync().ConfigureAwait(false);

            OnSendCurrentState?.Invoke();
      }

      /// <summary>
      ///     Suspend the SessionLogic to save memory.
      /// </summary>
      public async Task SuspendAsync()
      {
            if (CurrentSessionLogic != null)
            {
                  await CurrentSessionLogic.SuspendAsync();
            }
      }

      /// <summary>
      ///     Resume the suspended SessionLogic if it exists.
      /// </summary>
      public void Resume()
      {
            CurrentSessionLogic?.Resume();
      }

      /// <summary>
      ///     Performs logout and clear passwords by requesting it from <see cref="CurrentSessionLogic" />
      ///     if <paramref name="removeCredentials"/> is <see langword="true"/>
      /// </summary>
      /// <param name="removeCredentials">Whether to remove credentials or not</param>
      /// <param name="errorMessage">The user friendly error message which defines the appearance of
      /// the Logging in and Logged in pages of the UI.</param>
      public void Logout(bool removeCredentials, ErrorMessage errorMessage)
      {
            if (CurrentSessionLogic?.Profile == null)
            {
                  Log.Warn("No session logics found for the current profile.");
                  // OnFinishProfileSwitch is raised on every path, including when nothing was
                  // logged out.
                  OnFinishProfileSwitch?.Invoke();

                  return;
            }

            if (!_sessionCollection.TryGetSessionLogics(CurrentSessionLogic.Profile, out List<ISessionLogic>? sessionLogics))
            {
                  Log.Warn("No session logics found for the current profile.");
                  OnFinishProfileSwitch?.Invoke();

                  return;
            }

            foreach (ISessionLogic sessionLogic in sessionLogics)
            {
                  // Every logged-in session in the current profile's group is logged out, not only
                  // the current one.
                  if (sessionLogic.ConnectionStatus.IsLoggedIn())
                  {
                        sessionLogic.Logout(removeCredentials, errorMessage);
                  }
            }

            OnFinishProfileSwitch?.Invoke();
      }

      /// <summary>
      /// Called when the client is again "behind a portal".
      /// </summary>
      /// <remarks>Used for IP Detection.</remarks>
      public void PortalBannerShown()
      {
            CurrentSessionLogic?.PortalBannerShown();
      }

      /// <summary>
      /// Adds a user action to apply the received profile configuration.
      /// </summary>
      /// <param name="applyProfileConfiguration">Applies the received profile configuration.</param>
      /// <returns>A task that represents the asynchronous operation.</returns>
      public async Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration)
      {
            // Requires a current session; a null current session throws here.
            await CurrentSessionLogic!.HandleProfileConfigurationChangedAsync(applyProfileConfiguration);
      }

      /// <summary>
      ///     Remove user action to update the profile.
      /// </summary>
      /// <returns>A task that represents the asynchronous operation.</returns>
      public async Task RemoveProfileConfigurationUserActionAsync()
      {
            await CurrentSessionLogic!.AbortPendingUserActionsAsync(typeof(Components.Ui.ProviderActions.ProfileConfigurationUpdateAction)).ConfigureAwait(false);
      }

      #endregion

      #region IAsyncDisposable implementation

      public async ValueTask DisposeAsync()
      {
            // Disposal is delegated to the collection, which owns the sessions.
            await _sessionCollection.ClearSessionsAsync().ConfigureAwait(false);
      }

      #endregion
}
