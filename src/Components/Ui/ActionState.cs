/*
 * The lifecycle of a UI action; LoginLogic acts on WAITING and SUBMITTED.
 */
namespace Shared.Client.Logic.Components.Ui;

public enum ActionState
{
    CREATED,
    WAITING,
    SUBMITTED,
    FINISHED
}
