namespace Shared.Client.Logic;

/// <summary>
/// Whether a logic is busy with work or has nothing to do.
/// </summary>
public enum LogicStatus
{
    Idle,
    Working
}
