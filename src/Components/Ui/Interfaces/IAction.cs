/*
 * A UI action's group ids, plus tasks for awaiting input and finishing.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces;

public interface IAction
{
    List<string> GroupIds { get; }

    Task WaitForUserInputAsync();

    Task FinishAsync();
}
