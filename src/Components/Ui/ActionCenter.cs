/*
 * Keeps the pending user-input actions in one list, hands copies of that list to consumers, and
 * forwards launch, cancel, weblink, SAML, state and message-of-the-day signals from the UI out as
 * events. Producers call RequestNewInputAsync to queue an action and await its input. UI callers
 * activate, deactivate, cancel or confirm actions by Id. RemoveRequestAsync takes an action and
 * every action sharing one of its group ids out of the list. Most changes to the list end by
 * raising OnPendingConsumerActionsUpdatedAsync, so listeners can re-read
 * GetPendingConsumerActions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Ui;

public class ActionCenter : IActionCenter, IActionCenterSession, IActionCenterConsumer, IAppLauncher
{
    private readonly List<IAction> _actions;
    private readonly IShortcutHandler _shortcutHandler;
    /// <summary>
    /// Replaced through the property setter so that consumers are told about the new store.
    /// </summary>
    private AppShortcutStore _appShortcutStore;

    public event Func<string, string, bool, Task>? OnAppShortcutLaunchedAsync; // url, source, handled
    public event Func<Task>? OnPendingConsumerActionsUpdatedAsync;
    public event AppTriggeredDelegate? OnAppTriggered;
    public event AppCancelledDelegate? OnAppCancelled;
    public event WeblinkActivatedDelegate? OnSendWeblink;
    public event SamlLinkDelegate? OnSendSamlLink;
    public event SendCurrentStateDelegate? OnSendCurrentState;
    public event Func<Task>? OnAutoLoginCancelledAsync;
    public event MessageOfTheDayConfirmedDelegate? OnMessageOfTheDayConfirmed;

    public AppShortcutStore AppShortcutStore
    {
        get => _appShortcutStore;
        set
        {
            _appShortcutStore = value;
            SendCurrentState();
        }
    }

    public ActionCenter(IShortcutHandler shortcutHandler)
    {
        _actions = [];
        _appShortcutStore = new AppShortcutStore();

        _shortcutHandler = shortcutHandler;
        // Weblinks activated in the shortcut handler are forwarded straight to OnSendWeblink
        // listeners.
        _shortcutHandler.WeblinkActivated += SendWeblink;
    }

    public async Task CleanUpAsync()
    {
        // Loops over a snapshot because the loop awaits and the list is cleared afterwards.
        foreach (IAction action in _actions.ToList())
        {
            switch (action)
            {
                case OtpAction otpAction:
                    await otpAction.StopTaskAsync().ConfigureAwait(false);
                    break;
            }
        }

        _actions.Clear();
        // Clears the store in place without raising OnSendCurrentState, unlike assigning a new
        // store.
        _appShortcutStore.Clear();
        await NotifyOnPendingConsumerActionsUpdatedAsync().ConfigureAwait(false);
    }

    public async Task LaunchAsync(string uri, string source)
    {
        Log.Info($"Launching App with URL '{uri}'");

        // The handler's result goes to listeners as the third event argument, so they can tell
        // whether the URL was consumed.
        var handled = _shortcutHandler.HandleUrl(uri);
        await AsyncEvent.InvokeAsync(OnAppShortcutLaunchedAsync, uri, source, handled).ConfigureAwait(false);
    }

    public void AppTriggered(string id)
    {
        OnAppTriggered?.Invoke(id);
    }

    public async Task AppCancelledAsync(string id)
    {
        // The event is raised even when no pending action has this Id.
        OnAppCancelled?.Invoke(id);
        IUserAction? action = GetUserActionFromId(id);
        if (action is not null)
        {
            await action.DeactivateAsync().ConfigureAwait(false);
            // Non-dismissable actions stay pending after deactivation, and the current state is
            // still sent.
            if (action.Dismissable)
            {
                await RemoveRequestAsync(action).ConfigureAwait(false);
            }

            SendCurrentState();
        }
    }

    public void SendWeblink(string url)
    {
        OnSendWeblink?.Invoke(url);
    }

    public void SendSamlLink(string url, Guid? liveAppInstance)
    {
        OnSendSamlLink?.Invoke(url, liveAppInstance);
    }

    public async Task ActivateActionAsync(string id)
    {
        IUserAction? userAction = GetUserActionFromId(id);
        if (userAction is null)
        {
            Log.Debug($"Nothing to activate '{id}'.");
            return;
        }

        await userAction.ActivateAsync().ConfigureAwait(false);
    }

    public async Task DeactivateActionAsync(string id)
    {
        IUserAction? userAction = GetUserActionFromId(id);
        if (userAction is null)
        {
            Log.Debug($"Nothing to deactivate '{id}'.");
            return;
        }

        await userAction.DeactivateAsync().ConfigureAwait(false);

        // Unsupported actions are dropped after deactivation, while supported ones stay pending.
        if (userAction.NotSupported)
        {
            await RemoveRequestAsync(userAction).ConfigureAwait(false);
        }

        SendCurrentState();
    }

    /// <summary>
    /// Skips actions that are not IUserAction, and returns only the first match when several share
    /// an Id.
    /// </summary>
    public IUserAction? GetUserActionFromId(string id)
    {
        return _actions
            .Where(action => action is IUserAction)
            .Cast<IUserAction>()
            .FirstOrDefault(ua => ua.Id == id);
    }

    public List<IAction> GetPendingConsumerActions()
    {
        Log.Trace("Retrieve pending consumer actions");

        // Returns a copy, so callers can't change the pending list.
        return _actions.ToList();
    }

    public async Task RequestNewInputAsync(IAction action)
    {
        // A duplicate request is not added again but takes the pending one's place and still waits
        // for input.
        if (!ActionAlreadyExist(action))
        {
            AddAction(action);
        }
        else
        {
            _actions[_actions.IndexOf(action)] = action;
        }

        Log.Debug($"Request new input for '{action.PrintClassName()}'");

        // The UI is notified before the input wait, so the prompt is shown while it waits.
        await NotifyActionUpdatedAsync(action).ConfigureAwait(false);

        await action.WaitForUserInputAsync().ConfigureAwait(false);
    }

    public async Task RemoveRequestAsync(IAction action, bool silent = false)
    {
        if (Log.IsDebugEnabled)
        {
            string silently = silent ? "silently" : "";
            Log.Debug($"RemoveRequest '{action.PrintClassName()}' {silently}");
        }

        // Without an existing entry nothing is finished or notified.
        if (!ActionAlreadyExist(action))
        {
            Log.Debug("Action could not be found");
            return;
        }

        try
        {
            var actionsToBeRemoved = new List<IAction>();
            // Collects every pending action sharing any group id with this one. For example,
            // removing an action in group A takes out X {A, B} but keeps Y {B}. An action found
            // under two groups is listed twice, and the second Remove does nothing.
            foreach (var groupId in action.GroupIds)
            {
                actionsToBeRemoved.AddRange(_actions
                    .Where(candidate => candidate.GroupIds.Contains(groupId))
                    .Distinct());
            }

            foreach (var actionToBeRemoved in actionsToBeRemoved)
            {
                _actions.Remove(actionToBeRemoved);
            }

            _actions.Remove(action);
        }
        catch (ArgumentOutOfRangeException)
        {
            Log.Warn("Action already removed.");
            return;
        }

        // FinishAsync runs after the list is updated, and only when the removal went through.
        await action.FinishAsync().ConfigureAwait(false);

        // A silent removal still finishes the action but leaves consumers unaware until a later
        // notification.
        if (!silent)
        {
            await NotifyActionUpdatedAsync(action).ConfigureAwait(false);
        }
    }

    private void AddAction(IAction action)
    {
        // A grouped user action whose Id is already pending is not added. Its group ids are merged
        // into the pending action, without duplicates.
        if (action is IUserAction userAction && userAction.GroupIds.Count > 0)
        {
            IUserAction? existingAction = GetUserActionFromId(userAction.Id);
            if (existingAction is not null)
            {
                userAction.GroupIds.ForEach(e =>
                {
                    if (!existingAction.GroupIds.Contains(e))
                    {
                        existingAction.GroupIds.Add(e);
                    }
                });
                return;
            }
        }

        _actions.Add(action);
    }

    private bool ActionAlreadyExist(IAction action)
    {
        // Ungrouped actions are matched by Contains, which uses Equals.
        if (action.GroupIds.Count == 0)
        {
            return _actions.Contains(action);
        }

        var foundAction = _actions.Find(candidate => candidate.Equals(action));

        if (foundAction is null)
        {
            return false;
        }

        // Grouped actions also need their GroupIds to be equal by Equals. Otherwise the request
        // counts as new and goes through AddAction.
        return action.GroupIds.Equals(foundAction.GroupIds);
    }

    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }

    public async Task CancelAutoLoginAsync()
    {
        // Only AuthenticationLoginAction entries are reset. The cancel event fires even when none
        // are pending.
        foreach (var action in _actions.ToList())
        {
            switch (action)
            {
                case AuthenticationLoginAction loginAction:
                    loginAction.AutoLoginOngoing = false;
                    loginAction.Processing = false;
                    break;
            }
        }

        await AsyncEvent.InvokeAsync(OnAutoLoginCancelledAsync).ConfigureAwait(false);
    }

    public void ResetLoginActionProcessing()
    {
        foreach (var action in _actions.ToList())
        {
            switch (action)
            {
                // Only actions still processing are set back, so idle ones are not written again.
                case LoginAction loginAction when loginAction.Processing:
                    loginAction.Processing = false;
                    break;
            }
        }
    }

    public async Task ConfirmMessageOfTheDayAsync(string id, bool hideMessage)
    {
        IUserAction? action = GetUserActionFromId(id);
        if (action is MessageOfTheDayAction messageOfTheDayAction)
        {
            // The message is removed whether or not it is hidden. Only hideMessage decides whether
            // the confirmation event reports its Collective and Message.
            await RemoveRequestAsync(messageOfTheDayAction).ConfigureAwait(false);
            if (hideMessage)
            {
                OnMessageOfTheDayConfirmed?.Invoke(messageOfTheDayAction.Collective, messageOfTheDayAction.Message);
            }
        }
    }

    private async Task NotifyActionUpdatedAsync(IAction action)
    {
        // The action itself is not passed on, and listeners re-read the whole pending list.
        if (action is not null)
        {
            await NotifyOnPendingConsumerActionsUpdatedAsync().ConfigureAwait(false);
        }
    }

    private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
    {
        Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");

        await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
    }
}
