using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Base of the prompts the UI addresses by id. Type names the prompt kind for the UI.
/// </summary>
public abstract class UserAction : Action, IUserAction
{
    protected UserAction()
    {
    }

    protected UserAction(string id, string message, string? title, string? groupId, bool dismissable)
    {
        Id = id;
        Message = message;
        Title = title;
        Dismissable = dismissable;
        if (groupId is not null)
        {
            GroupIds.Add(groupId);
        }
    }

    public string Id { get; protected init; }

    public string Message { get; protected init; }

    public string? Title { get; }

    public bool Dismissable { get; }

    public bool NotSupported { get; protected init; }

    public abstract string Type { get; }

    /// <summary>
    /// The UI shows the prompt; nothing to do unless a prompt needs it.
    /// </summary>
    public virtual Task ActivateAsync() => Task.CompletedTask;

    /// <summary>
    /// The UI stops showing the prompt; it stays pending unless the action center drops it.
    /// </summary>
    public virtual Task DeactivateAsync() => Task.CompletedTask;

    /// <summary>
    /// Prompts of one kind and id are the same prompt.
    /// </summary>
    public override bool Equals(object? obj) => obj is UserAction other && other.GetType() == GetType() && other.Id == Id;

    public override int GetHashCode() => HashCode.Combine(GetType(), Id);
}
