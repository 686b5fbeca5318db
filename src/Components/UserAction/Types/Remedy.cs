namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// A gateway's request for something from the user. Remedies of one one-of group share the
/// group id.
/// </summary>
public abstract class Remedy
{
    protected Remedy(string message, string actionIdentifier, string? groupId)
    {
        Message = message;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }

    public string Message { get; }

    public string ActionIdentifier { get; }

    public string? GroupId { get; }

    public override string ToString() => $"Message: {Message}, ActionIdentifier: {ActionIdentifier}, GroupId: {GroupId}";
}
