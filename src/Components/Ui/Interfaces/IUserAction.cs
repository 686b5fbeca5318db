namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// An action the UI addresses by its id.
/// </summary>
public interface IUserAction : IAction
{
    string Id { get; }

    bool Dismissable { get; }

    bool NotSupported { get; }

    Task ActivateAsync();

    Task DeactivateAsync();
}
