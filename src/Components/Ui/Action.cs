using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// A prompt that waits for input from the UI. Its state moves from CREATED through WAITING to
/// SUBMITTED and FINISHED, and each change raises OnStateChange.
/// </summary>
public abstract class Action : IAction
{
    public event ActionStateChangedDelegate? OnStateChange;

    public ActionState State { get; private set; } = ActionState.CREATED;

    public List<string> GroupIds { get; } = [];

    public ErrorMessage? ErrorMessage { get; set; }

    protected Action()
    {
    }

    /// <summary>
    /// Returns at once: it only marks the action as waiting for the UI.
    /// </summary>
    public Task WaitForUserInputAsync()
    {
        SetState(ActionState.WAITING);
        return Task.CompletedTask;
    }

    public Task SubmitAsync()
    {
        SetState(ActionState.SUBMITTED);
        return Task.CompletedTask;
    }

    public Task FinishAsync()
    {
        SetState(ActionState.FINISHED);
        return Task.CompletedTask;
    }

    public void RemoveErrorMessage()
    {
        ErrorMessage = null;
    }

    private void SetState(ActionState state)
    {
        State = state;
        OnStateChange?.Invoke(state);
    }
}
