/*
 * The progress of a profile switch: none, in progress, or done.
 */
namespace Shared.Client.Logic.Components.Session.Types;

public enum ProfileSwitching
{
    None,
    Switching,
    Done
}
