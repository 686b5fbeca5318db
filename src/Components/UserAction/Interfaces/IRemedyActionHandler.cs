namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Checks the user's answers to remedies with the controller.
/// </summary>
public interface IRemedyActionHandler
{
}
