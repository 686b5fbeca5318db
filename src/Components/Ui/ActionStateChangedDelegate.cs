/*
 * A callback type that receives an action's new ActionState value.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate void ActionStateChangedDelegate(ActionState state);
