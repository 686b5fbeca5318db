namespace Shared.Client.Logic.Components.Ui.Interfaces;

public interface IActionCenter : IActionCenterConsumer
{
    /// <summary>
    /// Raised with the url, the source and whether the shortcut handler handled it.
    /// </summary>
    event Func<string, string, bool, Task>? OnAppShortcutLaunchedAsync;

    event MessageOfTheDayConfirmedDelegate? OnMessageOfTheDayConfirmed;

    event Func<Task>? OnAutoLoginCancelledAsync;

    Task CleanUpAsync();

    void ResetLoginActionProcessing();

    Task CancelAutoLoginAsync();

    Task ConfirmMessageOfTheDayAsync(string id, bool hideMessage);

    Task ActivateActionAsync(string id);

    Task DeactivateActionAsync(string id);

    void AppTriggered(string id);

    Task AppCancelledAsync(string id);
}
