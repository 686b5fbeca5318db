namespace Shared.Client.Logic.Interfaces;

/// <summary>
/// The owner of a state machine, called by its states on each transition.
/// </summary>
public interface IStateLogic
{
    Task PrepareStateAsync(IInternalState internalState);

    Task DiscardStateAsync(IInternalState internalState);
}
