/*
 * Base for actions that carry a Processing flag. SubmitWithProcessingAsync sets it before
 * submitting, and an action state change to SUBMITTED or FINISHED clears it, which raises
 * OnProcessingDone.
 */
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Ui;

public abstract class ProcessingAction : Action, IProcessingAction
{
    private bool _processing;

    public event ProcessingDoneDelegate? OnProcessingDone;

    public bool Processing
    {
        get => _processing;
        set
        {
            _processing = value;
            // Every write of false raises the event, even when the flag was already false.
            if (!_processing)
            {
                OnProcessingDone?.Invoke();
            }
        }
    }

    protected ProcessingAction() : base()
    {
        // Subscribing here ties every subclass to the automatic reset.
        OnStateChange += HandleStateChanged;
    }

    private void HandleStateChanged(ActionState state)
    {
        switch (state)
        {
            case ActionState.SUBMITTED or ActionState.FINISHED:
                Processing = false;
                break;
        }
    }

    protected async Task SubmitWithProcessingAsync()
    {
        Processing = true;
        await SubmitAsync().ConfigureAwait(false);
    }
}
