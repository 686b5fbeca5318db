/*
 * An empty marker interface for the states that IStateLogic's PrepareStateAsync and
 * DiscardStateAsync receive.
 */
namespace Shared.Client.Logic.Interfaces;

public interface IInternalState
{
}
