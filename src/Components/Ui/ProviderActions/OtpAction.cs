namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A one-time-password prompt that runs a background task (a code generator or a timeout) while
/// it is pending.
/// </summary>
public abstract class OtpAction : UserAction
{
    public Task StopTaskAsync()
    {
        throw new NotImplementedException();
    }
}
